/*
 * Names of the access and refresh cookies and the path they share, bound from the "GrowthPortal"
 * section.
 */
namespace ZENVEVAN.Core.Options;

/// <summary>
/// Сквозной маркетинговый портал Growth.
/// </summary>
public sealed class GrowthPortalOptions
{
    public const string SectionName = "GrowthPortal";

    public string AccessCookieName { get; set; } = "zalsalia_growth_at";
    public string RefreshCookieName { get; set; } = "zalsalia_growth_rt";
    public string CookiePath { get; set; } = "/api/growth";
}

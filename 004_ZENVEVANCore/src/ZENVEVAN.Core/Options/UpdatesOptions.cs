/*
 * Update-check settings: on by default, with a feed URL, an app id, a start delay of 8 and a
 * release-manifest requirement.
 */
namespace ZENVEVAN.Core.Options;

public class UpdatesOptions
{
    public bool Enabled { get; set; } = true;

    public string Url { get; set; } = "https://api.app.example/downloads/ZenveVan";

    public string AppId { get; set; } = "ZenveVan";

    public int CheckDelaySeconds { get; set; } = 8;

    public bool RequireReleaseManifest { get; set; } = true;
}

/*
 * macOS client settings bound from the "MacClient" section: app name, update-feed settings and
 * default theme.
 */
namespace ZENVEVAN.Core.Options;

/// <summary>Параметры нативного macOS-клиента.</summary>
public class MacClientOptions
{
    public const string SectionName = "MacClient";

    /// <summary>Внутреннее имя приложения (Launch Services / лог).</summary>
    public string AppName { get; set; } = "ZenveVan";

    /// <summary>
    /// Off by default, as is RequireSignedAppcast below, so both must be turned on explicitly in
    /// configuration.
    /// </summary>
    public bool SparkleEnabled { get; set; }

    public string SparkleFeedUrl { get; set; } = "https://api.app.example/downloads/ZenveVan/appcast-macos.xml";

    public string SparklePublicEdKey { get; set; } = string.Empty;

    public bool RequireSignedAppcast { get; set; }

    public string DefaultTheme { get; set; } = "Dark";
}

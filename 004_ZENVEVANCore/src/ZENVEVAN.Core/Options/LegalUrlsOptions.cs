namespace ZENVEVAN.Core.Options;

/// <summary>Юридические страницы на сайте (оферта и политика конфиденциальности).</summary>
public class LegalUrlsOptions
{
    public const string SectionName = "Legal";

    /// <summary>Базовый URL сайта без завершающего слэша.</summary>
    public string BaseUrl { get; set; } = "https://app.example";

    /// <summary>Путь страницы публичной оферты.</summary>
    public string OfferPath { get; set; } = "/legal/oferta";

    /// <summary>Путь страницы политики конфиденциальности.</summary>
    public string PrivacyPath { get; set; } = "/legal/privacy";

    /// <summary>Прямая ссылка на установщик для десктопа.</summary>
    public string DownloadUrl { get; set; } = "https://api.app.example/downloads/ZenveVan/Setup.exe";

    /// <summary>Версия публичной оферты для проверки регистрации.</summary>
    public string OfferVersion { get; set; } = "2026-05-26";

    /// <summary>Версия политики обработки ПД.</summary>
    public string PrivacyVersion { get; set; } = "2026-05-26";

    /// <summary>Версия десктопного приложения.</summary>
    public string VersionLabel { get; set; } = "1.0.17";

    /// <summary>
    /// Built on every read, so later changes to BaseUrl or OfferPath are reflected.
    /// </summary>
    public string OfferUrl => Combine(BaseUrl, OfferPath);

    public string PrivacyUrl => Combine(BaseUrl, PrivacyPath);

    /// <summary>
    /// Null parts count as empty. Trailing slashes of the base and leading slashes of the path are
    /// trimmed, then one slash joins them: "site/" + "/legal" gives "site/legal". An empty path
    /// returns the base alone.
    /// </summary>
    private static string Combine(string baseUrl, string path)
    {
        var root = (baseUrl ?? string.Empty).TrimEnd('/');
        var p = (path ?? string.Empty).TrimStart('/');
        return string.IsNullOrEmpty(p) ? root : $"{root}/{p}";
    }
}

/*
 * Opens the offer and privacy documents in the browser through ISafeLauncherService, using the
 * URLs in LegalUrlsOptions as they stand at each call.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public class LegalDocumentBrowser : ILegalDocumentBrowser
{
    private readonly LegalUrlsOptions _options;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly ILogger<LegalDocumentBrowser> _logger;

    public LegalDocumentBrowser(
        LegalUrlsOptions options,
        ISafeLauncherService safeLauncher,
        ILogger<LegalDocumentBrowser> logger)
    {
        _options = options;
        _safeLauncher = safeLauncher;
        _logger = logger;
    }

    public void OpenOffer() => OpenUrl(_options.OfferUrl, "оферту");

    public void OpenPrivacy() => OpenUrl(_options.PrivacyUrl, "политику обработки персональных данных");

    /// <summary>
    /// Launch failures are logged with the URL and rethrown as InvalidOperationException. Its
    /// message names the document, and the original exception is kept as the inner one.
    /// </summary>
    private void OpenUrl(string url, string description)
    {
        try
        {
            _safeLauncher.OpenUrl(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть {Description}: {Url}", description, url);
            throw new InvalidOperationException($"Не удалось открыть {description} в браузере.", ex);
        }
    }
}

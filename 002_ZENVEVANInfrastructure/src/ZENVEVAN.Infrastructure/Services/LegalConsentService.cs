/*
 * Tracks whether the signed-in user has accepted the current offer and privacy documents, keeping
 * the acceptance in local settings and reporting it to the server. The current document versions
 * live in the injected LegalUrlsOptions, which RefreshDocumentVersionsAsync overwrites in place
 * from the server. IsCurrentConsentAcceptedAsync compares the stored versions with those options,
 * so a newer server version makes an earlier acceptance no longer current. SyncFromServerAsync
 * refreshes the versions first and then copies the consent recorded on the server into local
 * settings. Failures inside the server calls are logged rather than thrown.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public class LegalConsentService : ILegalConsentService
{
    private readonly LegalUrlsOptions _legalOptions;
    private readonly ISettingsPersistence _settingsPersistence;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly IAuthenticationService _authenticationService;
    private readonly HttpClient _apiClient;
    private readonly ILogger<LegalConsentService> _logger;

    public LegalConsentService(
        LegalUrlsOptions legalOptions,
        ISettingsPersistence settingsPersistence,
        ICurrentUserAccessor currentUserAccessor,
        IAuthenticationService authenticationService,
        IHttpClientFactory httpClientFactory,
        ILogger<LegalConsentService> logger)
    {
        _legalOptions = legalOptions;
        _settingsPersistence = settingsPersistence;
        _currentUserAccessor = currentUserAccessor;
        _authenticationService = authenticationService;
        // Named client "ApiClient"; the "/api/..." paths below resolve from the root of its base
        // address.
        _apiClient = httpClientFactory.CreateClient("ApiClient");
        _logger = logger;
    }

    public async Task RefreshDocumentVersionsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure, including cancellation, is caught below and only logged, leaving the
            // options as they were.
            var response = await _apiClient.GetAsync("/api/legal/info", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return;

            var info = await response.Content.ReadFromJsonAsync<LegalInfoResponse>(cancellationToken);
            if (info is null)
                return;

            // Blank or missing fields keep the values already in the options.
            if (!string.IsNullOrWhiteSpace(info.OfferVersion))
                _legalOptions.OfferVersion = info.OfferVersion;
            if (!string.IsNullOrWhiteSpace(info.PrivacyVersion))
                _legalOptions.PrivacyVersion = info.PrivacyVersion;
            if (!string.IsNullOrWhiteSpace(info.VersionLabel))
                _legalOptions.VersionLabel = info.VersionLabel;
            if (!string.IsNullOrWhiteSpace(info.DownloadUrl))
                _legalOptions.DownloadUrl = info.DownloadUrl;

            var baseUrl = ExtractBaseUrl(info.OfferUrl);
            if (!string.IsNullOrWhiteSpace(baseUrl))
                _legalOptions.BaseUrl = baseUrl;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить версии legal-документов с сервера");
        }
    }

    public async Task<bool> IsCurrentConsentAcceptedAsync(CancellationToken cancellationToken = default)
    {
        // If neither source gives a user id, no consent can be current.
        var userId = TryGetUserId();
        if (userId is null)
            return false;

        var settings = await GetLocalConsentAsync(cancellationToken);
        // Consent stored for a different user is treated as not given.
        if (!IsAcceptedForUser(settings, userId))
            return false;

        // Versions compare ordinally, so "1.0" and "v1.0" count as different; both acceptance
        // timestamps must also be present.
        return string.Equals(settings.OfferVersion, _legalOptions.OfferVersion, StringComparison.Ordinal)
               && string.Equals(settings.PrivacyVersion, _legalOptions.PrivacyVersion, StringComparison.Ordinal)
               && settings.OfferAcceptedAt.HasValue
               && settings.PrivacyAcceptedAt.HasValue;
    }

    public async Task RecordConsentAsync(CancellationToken cancellationToken = default)
    {
        // Throws if no user id is available, before anything is written.
        var userId = _currentUserAccessor.GetRequiredUserId();
        // One timestamp is used for both documents.
        var acceptedAt = DateTime.UtcNow;
        var settings = await _settingsPersistence.LoadSettings();
        settings.LegalConsent = new LegalConsentState
        {
            UserId = userId,
            OfferAcceptedAt = acceptedAt,
            OfferVersion = _legalOptions.OfferVersion,
            PrivacyAcceptedAt = acceptedAt,
            PrivacyVersion = _legalOptions.PrivacyVersion
        };
        // Saved locally before contacting the server, so a failed upload still leaves the user
        // counted as accepted on this machine.
        await _settingsPersistence.SaveSettings(settings);

        try
        {
            var request = new
            {
                offerVersion = _legalOptions.OfferVersion,
                privacyVersion = _legalOptions.PrivacyVersion
            };
            var response = await _apiClient.PostAsJsonAsync("/api/auth/legal-consent", request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The response body is logged to show why the server refused.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Сервер не сохранил legal-согласие: {Status} {Body}", response.StatusCode, body);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось отправить legal-согласие на сервер; сохранено локально");
        }
    }

    public async Task SyncFromServerAsync(CancellationToken cancellationToken = default)
    {
        if (!_authenticationService.IsAuthenticated)
            return;

        // Runs first so the options hold the server's latest versions before consent is compared
        // later.
        await RefreshDocumentVersionsAsync(cancellationToken);

        try
        {
            var response = await _apiClient.GetAsync("/api/auth/me", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return;

            var profile = await response.Content.ReadFromJsonAsync<UserProfileLegalDto>(cancellationToken);
            if (profile is null || string.IsNullOrWhiteSpace(profile.Id))
                return;

            // An incomplete server record leaves local consent untouched instead of clearing it.
            if (!profile.OfferAcceptedAt.HasValue
                || string.IsNullOrWhiteSpace(profile.OfferVersion)
                || !profile.PrivacyAcceptedAt.HasValue
                || string.IsNullOrWhiteSpace(profile.PrivacyVersion))
            {
                return;
            }

            var settings = await _settingsPersistence.LoadSettings();
            // Overwrites local consent with the server's record, including its versions; if those
            // are older than the refreshed options, IsCurrentConsentAcceptedAsync reports false.
            settings.LegalConsent = new LegalConsentState
            {
                UserId = profile.Id,
                OfferAcceptedAt = profile.OfferAcceptedAt,
                OfferVersion = profile.OfferVersion,
                PrivacyAcceptedAt = profile.PrivacyAcceptedAt,
                PrivacyVersion = profile.PrivacyVersion
            };
            await _settingsPersistence.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось синхронизировать legal-согласие с сервера");
        }
    }

    private async Task<LegalConsentState> GetLocalConsentAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only before loading, because LoadSettings takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        var settings = await _settingsPersistence.LoadSettings();
        // Settings with no consent yet yield a new empty state, so callers need no null check.
        return settings.LegalConsent ?? new LegalConsentState();
    }

    private string? TryGetUserId()
    {
        try
        {
            // If the accessor throws, the authentication service's UserId is used instead, and
            // that may still be null.
            return _currentUserAccessor.GetRequiredUserId();
        }
        catch
        {
            return _authenticationService.UserId;
        }
    }

    private static string? ExtractBaseUrl(string? documentUrl)
    {
        if (string.IsNullOrWhiteSpace(documentUrl) || !Uri.TryCreate(documentUrl, UriKind.Absolute, out var uri))
            return null;

        return $"{uri.Scheme}://{uri.Host}";
    }

    private static bool IsAcceptedForUser(LegalConsentState consent, string userId)
    {
        // Case-sensitive ordinal match; a null stored id never equals the non-null id passed in.
        return string.Equals(consent.UserId, userId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Payload of /api/legal/info, mapped by explicit camelCase property names.
    /// </summary>
    private sealed class LegalInfoResponse
    {
        [JsonPropertyName("offerVersion")]
        public string? OfferVersion { get; set; }

        [JsonPropertyName("privacyVersion")]
        public string? PrivacyVersion { get; set; }

        [JsonPropertyName("versionLabel")]
        public string? VersionLabel { get; set; }

        [JsonPropertyName("offerUrl")]
        public string? OfferUrl { get; set; }

        [JsonPropertyName("privacyUrl")]
        public string? PrivacyUrl { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }
    }

    /// <summary>
    /// Holds only the consent fields of the /api/auth/me profile; other JSON properties are ignored
    /// during deserialization.
    /// </summary>
    private sealed class UserProfileLegalDto
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("offerAcceptedAt")]
        public DateTime? OfferAcceptedAt { get; set; }

        [JsonPropertyName("offerVersion")]
        public string? OfferVersion { get; set; }

        [JsonPropertyName("privacyAcceptedAt")]
        public DateTime? PrivacyAcceptedAt { get; set; }

        [JsonPropertyName("privacyVersion")]
        public string? PrivacyVersion { get; set; }
    }
}

/*
 * Wraps the account endpoints of the HTTP API behind IAccountLifecycleClient, sending JSON bodies
 * through the injected HttpClient. Most commands report only whether the status code was a
 * success. The read calls (sessions, profile and export) pass the reply through
 * EnsureSuccessOrThrowApiErrorAsync before reading its body. Both logout calls leave local session
 * teardown to the authentication service. The two email verification calls build result tuples
 * from the reply, and on failure use ReadErrorAsync to pull an error code and an optional cooldown
 * from the body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Сценарии аккаунта через API: сброс/смена пароля, подтверждение email, сессии, экспорт, удаление.</summary>
public sealed class AccountLifecycleClient : IAccountLifecycleClient
{
    /// <summary>
    /// Every request uses a relative path, so this client needs a BaseAddress for the URIs to
    /// resolve.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only by the two logout methods.
    /// </summary>
    private readonly IAuthenticationService _auth;
    private readonly ILogger<AccountLifecycleClient> _logger;

    public AccountLifecycleClient(HttpClient httpClient, IAuthenticationService auth, ILogger<AccountLifecycleClient> logger)
    {
        _httpClient = httpClient;
        _auth = auth;
        _logger = logger;
    }

    public async Task<bool> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default)
    {
        // Any non-success status becomes false. A network failure is not caught here and surfaces
        // as an exception from HttpClient.
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/forgot-password", new { email }, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/change-password", new { currentPassword, newPassword }, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> ResendEmailVerificationAsync(CancellationToken cancellationToken = default)
    {
        // Sends an empty body, and the request does not name the user.
        using var response = await _httpClient.PostAsync("/api/auth/resend-verification/me", null, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<IReadOnlyList<UserSessionInfo>> GetSessionsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("/api/auth/sessions", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // A body of JSON null yields an empty list, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<List<UserSessionInfo>>(cancellationToken).ConfigureAwait(false)
               ?? new List<UserSessionInfo>();
    }

    public async Task<bool> RevokeSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // The Guid is written in its default hyphenated form as a path segment.
        using var response = await _httpClient.DeleteAsync($"/api/auth/sessions/{sessionId}", cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> LogoutEverywhereAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync("/api/auth/logout-all", null, cancellationToken).ConfigureAwait(false);
        // On refusal the local session is left intact, so the user stays signed in on this device.
        if (!response.IsSuccessStatusCode)
            return false;

        // Все refresh-токены отозваны сервером: локальная сессия тоже заканчивается.
        await _auth.LogoutAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> ServerLogoutAsync(CancellationToken cancellationToken = default)
    {
        // Отзыв refresh-токена на сервере и очистка хранилища делает сервис аутентификации (он держит токен).
        await _auth.LogoutAsync(cancellationToken).ConfigureAwait(false);
        // Always reports true. A failure inside LogoutAsync propagates as an exception instead of
        // becoming false.
        return true;
    }

    public async Task<UserProfileDto?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("/api/auth/me", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // Returns null when the body is JSON null.
        return await response.Content.ReadFromJsonAsync<UserProfileDto>(cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ExportDataJsonAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("/api/auth/export", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // The export is returned as raw text without parsing, so the caller gets it exactly as the
        // server wrote it.
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RequestAccountDeletionAsync(string password, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/delete-request", new { password }, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<(bool Success, string? Error, AuthResponse? Session)> VerifyEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/verify-email", new { email, code }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var (error, _) = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            // Falls back to "CODE_INVALID" when no code can be read from the body. Any cooldown in
            // the reply is ignored.
            return (false, error ?? "CODE_INVALID", null);
        }

        // Success is reported even if the body deserializes to null, in which case Session is
        // null.
        var session = await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken).ConfigureAwait(false);
        return (true, null, session);
    }

    public async Task<(bool Success, string? Error, bool EmailSent, int? CooldownSeconds)> ResendVerificationAnonymousAsync(string email, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/resend-verification", new { email }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var (error, cooldown) = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Resend verification refused: {Code}", error);
            return (false, error, false, cooldown);
        }

        var body = await response.Content.ReadFromJsonAsync<ResendResponse>(cancellationToken).ConfigureAwait(false);
        // A null body counts as sent with no cooldown. For example,
        // {"sent":false,"cooldownSeconds":60} gives (true, null, false, 60).
        return (true, null, body?.Sent ?? true, body?.CooldownSeconds);
    }

    private static async Task<(string? Code, int? CooldownSeconds)> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read once as text so the same string can be parsed twice: once for the
        // cooldown and once for the error code.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        int? cooldown = null;
        try
        {
            // The Web options match camelCase names without regard to case, so an error body
            // carrying "cooldownSeconds": 30 yields 30.
            cooldown = JsonSerializer.Deserialize<ResendResponse>(text, JsonSerializerOptions.Web)?.CooldownSeconds;
        }
        catch (JsonException)
        {
            // не JSON — остаётся только код
        }

        // The code is parsed from the text independently, so it is still returned when the
        // cooldown parse fails.
        return (ApiHttpResponseExtensions.TryParseErrorCode(text), cooldown);
    }

    /// <summary>
    /// Describes both the successful resend reply and the cooldown field that may appear in error
    /// bodies.
    /// </summary>
    private sealed class ResendResponse
    {
        public bool Sent { get; set; }
        public int? CooldownSeconds { get; set; }
    }
}

/*
 * Declares the client calls for account upkeep: password reset and change, email verification,
 * session listing and revocation, logout, profile, data export and deletion. Most calls report
 * success as a bool, while the two anonymous email-code calls return tuples carrying a server
 * error code and extra data. Every method accepts an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Сценарии аккаунта: сброс пароля, смена, email, сессии, удаление.</summary>
public interface IAccountLifecycleClient
{
    Task<bool> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default);

    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);

    Task<bool> ResendEmailVerificationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The read-only list type keeps callers from adding or removing sessions through it.
    /// </summary>
    Task<IReadOnlyList<UserSessionInfo>> GetSessionsAsync(CancellationToken cancellationToken = default);

    Task<bool> RevokeSessionAsync(System.Guid sessionId, CancellationToken cancellationToken = default);

    Task<bool> LogoutEverywhereAsync(CancellationToken cancellationToken = default);

    Task<bool> ServerLogoutAsync(CancellationToken cancellationToken = default);

    Task<UserProfileDto?> GetProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the export as one string rather than a stream, so the whole export is held in memory
    /// at once.
    /// </summary>
    Task<string> ExportDataJsonAsync(CancellationToken cancellationToken = default);

    Task<bool> RequestAccountDeletionAsync(string password, CancellationToken cancellationToken = default);

    /// <summary>Подтверждение email кодом без входа. Error — код сервера (CODE_EXPIRED, CODE_ATTEMPTS_EXHAUSTED, CODE_ALREADY_USED, CODE_INVALID).</summary>
    Task<(bool Success, string? Error, AuthResponse? Session)> VerifyEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default);

    /// <summary>Повторная отправка кода без входа. Error — RESEND_COOLDOWN / RESEND_HOURLY_LIMIT.</summary>
    Task<(bool Success, string? Error, bool EmailSent, int? CooldownSeconds)> ResendVerificationAnonymousAsync(string email, CancellationToken cancellationToken = default);
}

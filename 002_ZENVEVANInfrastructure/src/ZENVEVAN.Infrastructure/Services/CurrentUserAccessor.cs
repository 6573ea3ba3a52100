/*
 * Gives the signed-in user's id. TryGetUserId returns null when the user is not authenticated or
 * the id is null, empty or whitespace, and GetRequiredUserId turns that null into
 * InvalidOperationException.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Идентификатор пользователя текущей сессии (из сервиса аутентификации).</summary>
public sealed class CurrentUserAccessor : ICurrentUserAccessor
{
    private readonly IAuthenticationService _auth;

    public CurrentUserAccessor(IAuthenticationService auth)
    {
        _auth = auth;
    }

    public string? TryGetUserId()
    {
        if (!_auth.IsAuthenticated)
            return null;

        var userId = _auth.UserId;
        return string.IsNullOrWhiteSpace(userId) ? null : userId;
    }

    public string GetRequiredUserId() =>
        TryGetUserId() ?? throw new InvalidOperationException("user_not_authenticated");
}

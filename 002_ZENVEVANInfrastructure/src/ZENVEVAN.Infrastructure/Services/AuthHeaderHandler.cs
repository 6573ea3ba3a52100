/*
 * Delegating handler that attaches the current access token and retries once after a 401. A
 * request passes through untouched if it already has an Authorization header or its path matches
 * AnonymousPaths. Otherwise the handler fetches the token and sends the request. On a 401 it asks
 * RealAuthenticationService for a refreshed token and resends only when a new, different token
 * comes back. With any other IAuthenticationService implementation, no retry happens.
 */
using System.Net;
using System.Net.Http.Headers;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Подставляет Bearer-токен текущей сессии в запросы клиента "ApiClient".
/// Анонимные auth-запросы (вход, регистрация, refresh, подтверждение email) идут без токена,
/// поэтому обновление токена не вызывает этот обработчик повторно.
/// При 401 токен обновляется один раз и запрос повторяется.
/// </summary>
public sealed class AuthHeaderHandler : DelegatingHandler
{
    /// <summary>
    /// An entry without a trailing slash must match the end of the request path. The entry with a
    /// trailing slash is matched anywhere in the path, so it covers every route beneath it.
    /// </summary>
    private static readonly string[] AnonymousPaths =
    {
        "/api/auth/login",
        "/api/auth/register",
        "/api/auth/refresh",
        "/api/auth/verify-email",
        "/api/auth/resend-verification",
        "/api/auth/forgot-password",
        "/api/auth/yandex/",
    };

    private readonly IAuthenticationService _auth;

    public AuthHeaderHandler(IAuthenticationService auth)
    {
        _auth = auth;
    }

    public static bool IsAnonymousPath(Uri? uri)
    {
        // Normalizes to a path without query or trailing slash. An absolute URI uses AbsolutePath,
        // and a relative one takes OriginalString up to '?' with exactly one leading slash.
        // Example: "api/auth/login/?x=1" becomes "/api/auth/login" and matches. Because trailing
        // slashes are trimmed, "/api/auth/yandex" alone is not anonymous, but
        // "/api/auth/yandex/callback" is. A null URI gives an empty path and is not anonymous.
        var path = (uri is null ? string.Empty : uri.IsAbsoluteUri ? uri.AbsolutePath : "/" + uri.OriginalString.Split('?')[0].TrimStart('/')).TrimEnd('/');
        foreach (var anonymous in AnonymousPaths)
        {
            if (anonymous.EndsWith('/')
                    ? path.Contains(anonymous, StringComparison.OrdinalIgnoreCase)
                    : path.EndsWith(anonymous, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Headers.Authorization is not null || IsAnonymousPath(request.RequestUri))
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // With no token, the request still goes out without a header, and a 401 is then returned
        // as-is.
        var token = await _auth.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A retry needs all three: a 401, a token that was actually sent, and the concrete
        // RealAuthenticationService, whose refresh method the interface does not expose.
        if (response.StatusCode != HttpStatusCode.Unauthorized
            || string.IsNullOrWhiteSpace(token)
            || _auth is not RealAuthenticationService real)
            return response;

        // Токен мог истечь раньше срока (отозван, часы расходятся): одно обновление и повтор.
        var refreshed = await real.RefreshAfterUnauthorizedAsync(token, cancellationToken).ConfigureAwait(false);
        // No retry when refresh returns nothing or the same token, which would only repeat the
        // 401; the original response is returned.
        if (string.IsNullOrWhiteSpace(refreshed) || refreshed == token)
            return response;

        // The first response is disposed before resending, and the header is replaced on the same
        // request object, so at most one retry is made per call.
        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}

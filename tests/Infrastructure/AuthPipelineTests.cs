/*
 * Drives the infrastructure HTTP pipeline against a scripted in-memory server built through
 * InfraHost. Server hands out numbered token pairs and logs each request as its path plus bearer
 * token, so tests can assert exact request sequences. The tests cover bearer attachment, a single
 * refresh-and-retry on 401, refresh calls sent without a bearer, ending the session when refresh
 * is refused, and turning error responses into typed exceptions or false results.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Tests.Infrastructure;

/// <summary>Клиенты "ApiClient"/"AuthAnonymous" из AddInfrastructure поверх поддельного сервера.</summary>
public class AuthPipelineTests
{
    /// <summary>
    /// Same job as DesktopHost.Json, but with the status argument first and required.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body) };

    /// <summary>Сервер выдаёт accN/refN; баланс отдаёт только на токен <see cref="Accepted"/>.</summary>
    private sealed class Server
    {
        /// <summary>
        /// Number of pairs issued so far. Refresh succeeds only when the body contains the latest
        /// refresh token "ref{_issued}", so any older refresh token is refused.
        /// </summary>
        private int _issued;
        public List<string> Log { get; } = [];
        /// <summary>
        /// Only this exact bearer gets the balance; assigning another value simulates the server
        /// revoking the current access token.
        /// </summary>
        public string Accepted { get; set; } = "acc1";
        public bool RefuseRefresh { get; set; }

        public async Task<HttpResponseMessage> Handle(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath;
            // "-" marks a request sent without a Bearer header in the log.
            var bearer = request.Headers.Authorization is { Scheme: "Bearer" } header ? header.Parameter : "-";
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            Log.Add($"{path} {bearer}");
            // Arm order matters. The guarded refresh arm must come before the unguarded one that
            // returns 401 invalid_refresh_token, and any unmatched case, including a balance call
            // with the wrong bearer, gets a bare 401.
            return path switch
            {
                "/api/auth/login" => Issue(),
                "/api/auth/refresh" when !RefuseRefresh && body.Contains($"ref{_issued}") => Issue(),
                "/api/auth/refresh" => Json(HttpStatusCode.Unauthorized, new { code = "invalid_refresh_token" }),
                "/api/ballots/balance" when bearer == Accepted => Json(HttpStatusCode.OK, new { balance = 7 }),
                "/api/auth/resend-verification" => Json(HttpStatusCode.OK, new { sent = true }),
                _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            };
        }

        private HttpResponseMessage Issue()
        {
            // Numbering trace: login gives acc1/ref1, the first refresh acc2/ref2, the second
            // acc3/ref3.
            _issued++;
            return Json(HttpStatusCode.OK, new AuthResponse
            {
                Token = $"acc{_issued}", RefreshToken = $"ref{_issued}", UserId = "u1", Email = "a@b.c", Expires = DateTime.UtcNow.AddMinutes(30),
            });
        }
    }

    [Fact]
    public async Task BearerIsAttachedAndRefreshedOnceOnUnauthorized()
    {
        var server = new Server();
        using var provider = InfraHost.Build(server.Handle);
        var auth = provider.GetRequiredService<IAuthenticationService>();
        var ballots = provider.GetRequiredService<IBallotService>();
        Assert.True(await auth.LoginAsync("a@b.c", "pw"));

        // The token from login, acc1, equals Accepted, so the first balance call succeeds without
        // a refresh.
        Assert.Equal(7, await ballots.GetBalanceAsync("u1"));
        Assert.Equal("/api/ballots/balance acc1", server.Log[^1]);

        // Сервер отозвал acc1: одно обновление по refresh-токену (без Bearer) и повтор с новым токеном.
        server.Accepted = "acc2";
        server.Log.Clear();
        // Trace: balance with acc1 gets 401, refresh with ref1 yields acc2/ref2, and the retry
        // with acc2 returns 7.
        Assert.Equal(7, await ballots.GetBalanceAsync("u1"));
        Assert.Equal(["/api/ballots/balance acc1", "/api/auth/refresh -", "/api/ballots/balance acc2"], server.Log);

        // Сервер отвергает и свежий токен: повтор один, без цикла обновлений.
        server.Accepted = "никакой";
        server.Log.Clear();
        // Trace: acc2 gets 401 and refresh with ref2 yields acc3, but the retry with acc3 also
        // gets 401. The client stops there and returns -1, so exactly three requests are logged
        // and there is no second refresh.
        Assert.Equal(-1, await ballots.GetBalanceAsync("u1"));
        Assert.Equal(["/api/ballots/balance acc2", "/api/auth/refresh -", "/api/ballots/balance acc3"], server.Log);

        // Анонимные auth-пути того же клиента идут без токена даже при активной сессии.
        server.Log.Clear();
        // The client holds acc3 at this point, yet the log must show no bearer on this path.
        Assert.True((await provider.GetRequiredService<IAccountLifecycleClient>().ResendVerificationAnonymousAsync("a@b.c")).Success);
        Assert.Equal(["/api/auth/resend-verification -"], server.Log);
    }

    [Fact]
    public async Task RefusedRefreshEndsSessionAndForgetsStoredToken()
    {
        var server = new Server();
        using var provider = InfraHost.Build(server.Handle);
        var auth = provider.GetRequiredService<IAuthenticationService>();
        var store = provider.GetRequiredService<ISecureCredentialStore>();
        Assert.True(await auth.LoginAsync("a@b.c", "pw"));
        // The refresh token from login is persisted in the credential store.
        Assert.Equal("ref1", await store.LoadAnyRefreshTokenAsync());

        server.Accepted = "acc2";
        server.RefuseRefresh = true;
        server.Log.Clear();
        // Trace: balance with acc1 gets 401, the refused refresh gets 401, and no retry follows,
        // so the result is -1.
        Assert.Equal(-1, await provider.GetRequiredService<IBallotService>().GetBalanceAsync("u1"));

        Assert.Equal(["/api/ballots/balance acc1", "/api/auth/refresh -"], server.Log);
        Assert.False(auth.IsAuthenticated);
        // A refused refresh clears the stored refresh token and leaves an empty access token, not
        // null.
        Assert.Null(await store.LoadAnyRefreshTokenAsync());
        Assert.Equal("", await auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task ServerErrorBodiesBecomeTypedFailures()
    {
        // Counts spend requests with amount 3 that reached the server; it must end at 1 to show
        // the request was not repeated.
        var lostSpends = 0;
        using var provider = InfraHost.Build(async request =>
        {
            var body = await request.Content!.ReadAsStringAsync();
            // Checked before any routing, so any request whose JSON body has amount 3 behaves as a
            // reset after the server acted. Every request here has a body, because the delegate
            // reads Content unconditionally.
            if (body.Contains("\"amount\":3"))
            {
                lostSpends++;
                throw new HttpRequestException("connection reset"); // ответ потерян после списания
            }
            // Routes on path and body together. The final arm, 402 with code
            // subscription_required, is what the spend with amount 6 receives.
            return (request.RequestUri!.AbsolutePath, body) switch
            {
                ("/api/auth/login", var b) when b.Contains("new@") => Json(HttpStatusCode.Forbidden,
                    new { code = "email_not_verified", maskedEmail = "n***@x.ru", verificationEmailSent = true, resendCooldownSeconds = 42 }),
                ("/api/auth/login", var b) when b.Contains("down@") => new HttpResponseMessage(HttpStatusCode.BadGateway),
                ("/api/auth/login", _) => Json(HttpStatusCode.Unauthorized, new { code = "invalid_credentials" }),
                ("/api/ballots/spend", var b) when b.Contains("\"amount\":5") => new HttpResponseMessage(HttpStatusCode.Conflict),
                _ => Json(HttpStatusCode.PaymentRequired, new { code = "subscription_required" }),
            };
        });
        var auth = provider.GetRequiredService<IAuthenticationService>();

        var unverified = await Assert.ThrowsAsync<EmailVerificationRequiredException>(() => auth.LoginAsync("new@x.ru", "pw"));
        // Fields of the 403 email_not_verified body are carried onto the exception.
        Assert.Equal(("n***@x.ru", true, 42), (unverified.MaskedEmail, unverified.VerificationEmailSent, unverified.ResendCooldownSeconds));
        // A 401 carrying a code becomes InvalidOperationException whose message is exactly that
        // code.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.LoginAsync("a@x.ru", "bad"));
        Assert.Equal("invalid_credentials", wrong.Message);
        // Сбой сервера без кода — сетевая ошибка, а не «неверный пароль».
        Assert.Equal(HttpStatusCode.BadGateway, (await Assert.ThrowsAsync<HttpRequestException>(() => auth.LoginAsync("down@x.ru", "pw"))).StatusCode);
        Assert.False(auth.IsAuthenticated);

        // Списание: 409 — баллов не хватает (false), прочие отказы — исключение с кодом сервера.
        var ballots = provider.GetRequiredService<IBallotService>();
        // A 409 on spend is read as not enough ballots and gives false rather than an exception.
        Assert.False(await ballots.SpendBallotsAsync("u1", 5, "generation"));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => ballots.SpendBallotsAsync("u1", 6, "generation"));
        // Any other refusal keeps the status and builds the message as "HTTP {status}: {code}".
        Assert.Equal((HttpStatusCode.PaymentRequired, "HTTP 402: subscription_required"), (refused.StatusCode, refused.Message));
        // POST не повторяется после сетевой ошибки: сервер мог уже списать баллы.
        await Assert.ThrowsAsync<HttpRequestException>(() => ballots.SpendBallotsAsync("u1", 3, "generation"));
        Assert.Equal(1, lostSpends);
    }
}

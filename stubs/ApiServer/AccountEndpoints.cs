// Stands in for the product's API server (not in the repo): sign-in, account, legal consent, ballots, payments,
// subscriptions, analytics, campaign choice and the test-only endpoints under /test/.
using System.Text.Json;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Options;

namespace ZenveVan.StandIn.ApiServer;

internal static class AccountEndpoints
{
    private sealed record Credentials(string? Email, string? Password, string? FullName, string? Code, string? RefreshToken);
    private sealed record PasswordChange(string? CurrentPassword, string? NewPassword);
    private sealed record Consent(string? OfferVersion, string? PrivacyVersion);
    private sealed record BallotChange(int Amount, string? Reason, string? PaymentId);
    private sealed record TestCredit(string Email, int Amount);
    private sealed record TestPlan(string Email, string PlanId);

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 0 ? "***" : email[..Math.Min(2, at)] + "***" + email[at..];
    }

    private static string DeletionLink(HttpContext c, User u) => $"{c.Request.Scheme}://{c.Request.Host}/account/delete/{u.DeletionToken}";

    private static string Device(HttpContext c) =>
        c.Request.Headers["X-Device-Name"].FirstOrDefault() ?? c.Request.Headers.UserAgent.FirstOrDefault() ?? "";

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var notify = app.Services.GetRequiredService<Notifier>();
        var legal = new LegalUrlsOptions();

        // ---- sign-in (anonymous) ----
        app.MapPost("/api/auth/register", (Credentials r, HttpContext c) =>
        {
            var email = r.Email?.Trim() ?? "";
            if (!email.Contains('@') || email.Length > 254 || (r.Password?.Length ?? 0) < 6) return Http.Error(400, "invalid_input");
            lock (store.Gate)
            {
                if (store.FindUser(email) is not null) return Http.Error(409, "email_taken");
                var user = new User { Email = email, PasswordHash = Store.Hash(r.Password!), FullName = r.FullName?.Trim() ?? "" };
                store.Users.Add(user);
                store.SendCode(user, c.Log());
                return Results.Ok(new ZENVEVAN.Core.RegistrationResult { RequiresEmailConfirmation = true, EmailSent = true, ResendCooldownSeconds = 60 });
            }
        });
        app.MapPost("/api/auth/login", (Credentials r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var user = store.FindUser(r.Email);
                if (user?.LockedUntil > DateTime.UtcNow) return Http.Error(423, "account_locked");
                if (user is null || user.PasswordHash != Store.Hash(r.Password ?? ""))
                {
                    if (user is not null && ++user.FailedLogins >= 10) { user.LockedUntil = DateTime.UtcNow.AddMinutes(15); user.FailedLogins = 0; }
                    return Http.Error(401, "invalid_credentials");
                }
                user.FailedLogins = 0;
                if (!user.EmailConfirmed)
                {
                    var blocked = Store.ResendBlocked(user);
                    if (blocked is null) store.SendCode(user, c.Log());
                    return Http.Error(403, "email_not_verified", new
                    {
                        user.Email, MaskedEmail = Mask(user.Email), VerificationEmailSent = blocked is null,
                        ResendCooldownSeconds = blocked?.Seconds ?? 60,
                    });
                }
                return Results.Ok(store.Issue(user, Device(c)));
            }
        });
        app.MapPost("/api/auth/verify-email", (Credentials r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var user = store.FindUser(r.Email);
                if (user?.Code is null) return Http.Error(400, "CODE_INVALID");
                if (user.CodeUsed || user.EmailConfirmed) return Http.Error(400, "CODE_ALREADY_USED");
                if (user.CodeAttempts >= 5) return Http.Error(400, "CODE_ATTEMPTS_EXHAUSTED");
                if (user.CodeExpires < DateTime.UtcNow) return Http.Error(400, "CODE_EXPIRED");
                if (user.Code != r.Code?.Trim())
                {
                    user.CodeAttempts++;
                    return Http.Error(400, user.CodeAttempts >= 5 ? "CODE_ATTEMPTS_EXHAUSTED" : "CODE_INVALID");
                }
                user.CodeUsed = true;
                user.EmailConfirmed = true;
                return Results.Ok(store.Issue(user, Device(c)));
            }
        });
        IResult Resend(User? user, HttpContext c)
        {
            if (user is null || user.EmailConfirmed) return Results.Ok(new { sent = true, cooldownSeconds = 60 });
            var blocked = Store.ResendBlocked(user);
            if (blocked is { } b) return Http.Error(429, b.Code, new { CooldownSeconds = b.Seconds });
            store.SendCode(user, c.Log());
            return Results.Ok(new { sent = true, cooldownSeconds = 60 });
        }
        app.MapPost("/api/auth/resend-verification", (Credentials r, HttpContext c) => { lock (store.Gate) return Resend(store.FindUser(r.Email), c); });
        app.MapPost("/api/auth/resend-verification/me", (HttpContext c) => { lock (store.Gate) return Resend(c.Me(), c); });
        app.MapPost("/api/auth/forgot-password", (Credentials r, HttpContext c) =>
        {
            lock (store.Gate)
                if (store.FindUser(r.Email) is { } user)
                    Console.WriteLine($"[stand-in mail] To: {user.Email}  Password reset requested (the stand-in only records it).");
            return Results.Ok(new { });
        });
        app.MapPost("/api/auth/refresh", (Credentials r) =>
        {
            lock (store.Gate)
            {
                var s = store.Sessions.FirstOrDefault(x => x.Refresh == r.RefreshToken && x.RefreshExpires > DateTime.UtcNow);
                if (s is null) return Http.Error(401, "invalid_refresh_token");
                s.Access = Store.NewToken();
                s.Refresh = Store.NewToken();
                s.Expires = DateTime.UtcNow.AddHours(1);
                s.LastUsedAt = DateTime.UtcNow;
                return Results.Ok(Store.Auth(s));
            }
        });
        // The stand-in plays Yandex: it signs in the account named by ?email= (default yandex.user@yandex.ru) at once.
        app.MapGet("/api/auth/yandex/login", (string? redirect_uri, string? state, string? email) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var target) || !target.IsLoopback) return Http.Error(400, "invalid_redirect_uri");
            lock (store.Gate)
            {
                var address = string.IsNullOrWhiteSpace(email) ? "yandex.user@yandex.ru" : email.Trim();
                var user = store.FindUser(address);
                if (user is null) store.Users.Add(user = new User { Email = address, FullName = "Пользователь Яндекса", EmailConfirmed = true });
                var code = Store.NewToken();
                store.YandexCodes[code] = (user, DateTime.UtcNow.AddMinutes(5));
                var sep = redirect_uri!.Contains('?') ? "&" : "?";
                return Results.Redirect($"{redirect_uri}{sep}code={code}&state={Uri.EscapeDataString(state ?? "")}");
            }
        });
        app.MapPost("/api/auth/yandex/exchange", (Credentials r, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (r.Code is null || !store.YandexCodes.Remove(r.Code, out var entry) || entry.Expires < DateTime.UtcNow)
                    return Http.Error(400, "invalid_code");
                return Results.Ok(store.Issue(entry.User, Device(c)));
            }
        });

        // ---- account (Bearer) ----
        app.MapGet("/api/auth/me", (HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
                return Results.Ok(new
                {
                    id = u.Id, email = u.Email, fullName = u.FullName, emailConfirmed = u.EmailConfirmed, ballotBalance = u.Balance,
                    createdAt = u.CreatedAt, lastLoginAt = u.LastLoginAt, offerAcceptedAt = u.OfferAcceptedAt, offerVersion = u.OfferVersion,
                    privacyAcceptedAt = u.PrivacyAcceptedAt, privacyVersion = u.PrivacyVersion,
                });
        });
        app.MapPost("/api/auth/logout", async (HttpContext c) =>
        {
            string? refresh = null;
            try { refresh = (await c.Request.ReadFromJsonAsync<Credentials>())?.RefreshToken; } catch (Exception) { }
            lock (store.Gate)
                store.Sessions.RemoveAll(s => s.User == c.Me() && (s.Refresh == refresh || c.Request.Headers.Authorization.ToString().EndsWith(s.Access, StringComparison.Ordinal)));
            return Results.Ok(new { });
        });
        app.MapPost("/api/auth/logout-all", (HttpContext c) => { lock (store.Gate) store.Sessions.RemoveAll(s => s.User == c.Me()); return Results.Ok(new { }); });
        app.MapPost("/api/auth/change-password", (PasswordChange r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (u.PasswordHash != Store.Hash(r.CurrentPassword ?? "")) return Http.Error(400, "invalid_password");
                if ((r.NewPassword?.Length ?? 0) < 6) return Http.Error(400, "invalid_input");
                u.PasswordHash = Store.Hash(r.NewPassword!);
                return Results.Ok(new { });
            }
        });
        app.MapGet("/api/auth/sessions", (HttpContext c) =>
        {
            lock (store.Gate)
            {
                var current = store.SessionByToken(c.Request.Headers.Authorization.ToString());
                return Results.Ok(store.Sessions.Where(s => s.User == c.Me()).Select(s => new UserSessionInfo
                {
                    Id = s.Id, DeviceName = s.Device, CreatedAt = s.CreatedAt, LastUsedAt = s.LastUsedAt, ExpiresAt = s.RefreshExpires, IsCurrent = s == current,
                }).ToList());
            }
        });
        app.MapDelete("/api/auth/sessions/{id:guid}", (Guid id, HttpContext c) =>
        {
            lock (store.Gate) return store.Sessions.RemoveAll(s => s.Id == id && s.User == c.Me()) > 0 ? Results.Ok(new { }) : Http.Error(404, "not_found");
        });
        app.MapGet("/api/auth/export", (HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
                return Results.Json(new
                {
                    profile = new { u.Id, u.Email, u.FullName, u.EmailConfirmed, u.CreatedAt, u.LastLoginAt },
                    legal = new { u.OfferAcceptedAt, u.OfferVersion, u.PrivacyAcceptedAt, u.PrivacyVersion },
                    ballots = new { balance = u.Balance, transactions = u.Ballots },
                    subscription = store.Current(u),
                    history = store.History.Where(h => h.UserId == u.Id).ToList(),
                    assistantSessions = store.Assistant.Values.Where(a => a.UserId == u.Id).Select(a => (ZENVEVAN.Core.DTO.Assistant.AssistantSessionDto)a.Detail).ToList(),
                    mentorProfile = u.Mentor,
                });
        });
        app.MapPost("/api/auth/delete-request", (Credentials r, HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (u.PasswordHash != Store.Hash(r.Password ?? "")) return Http.Error(400, "invalid_password");
                u.DeletionRequestedAt = DateTime.UtcNow;
                u.DeletionToken = Store.NewToken();
                Console.WriteLine($"[stand-in mail] To: {u.Email}  Confirm account deletion: {DeletionLink(c, u)}");
                return Results.Ok(new { requested = true });
            }
        });
        // The link from the deletion mail (opened in a browser): deletes the account and ends its sessions.
        app.MapGet("/account/delete/{token}", (string token) =>
        {
            lock (store.Gate)
            {
                var u = store.Users.FirstOrDefault(x => x.DeletionToken == token);
                if (u is null) return Results.Content("<html><body><h1>Ссылка недействительна</h1></body></html>", "text/html; charset=utf-8", statusCode: 404);
                store.Delete(u);
                return Results.Content("<html><body><h1>Аккаунт удалён</h1><p>Аккаунт " + System.Net.WebUtility.HtmlEncode(u.Email)
                    + " и все его сессии удалены.</p></body></html>", "text/html; charset=utf-8");
            }
        });
        app.MapPost("/api/auth/hub-token", (HttpContext c) =>
        {
            var token = Store.NewToken();
            lock (store.Gate) store.HubTokens[token] = (c.Me(), DateTime.UtcNow.AddMinutes(30));
            return Results.Ok(new { token });
        });
        app.MapPost("/api/auth/legal-consent", (Consent r, HttpContext c) =>
        {
            if (r.OfferVersion != legal.OfferVersion || r.PrivacyVersion != legal.PrivacyVersion) return Http.Error(400, "legal_version_mismatch");
            var u = c.Me();
            lock (store.Gate)
            {
                u.OfferAcceptedAt = u.PrivacyAcceptedAt = DateTime.UtcNow;
                u.OfferVersion = r.OfferVersion;
                u.PrivacyVersion = r.PrivacyVersion;
            }
            return Results.Ok(new { });
        });
        app.MapGet("/api/legal/info", () => Results.Ok(new
        {
            offerVersion = legal.OfferVersion, privacyVersion = legal.PrivacyVersion, versionLabel = legal.VersionLabel,
            offerUrl = legal.OfferUrl, privacyUrl = legal.PrivacyUrl, downloadUrl = legal.DownloadUrl,
        }));

        // ---- ballots and payments (never paid) ----
        var packages = new List<BallotPurchasePackage>
        {
            new() { Ballots = 50, PriceRub = 199m, Title = "Старт" },
            new() { Ballots = 150, PriceRub = 499m, Title = "Стандарт" },
            new() { Ballots = 400, PriceRub = 1190m, Title = "Максимум" },
        };
        app.MapGet("/api/ballots/balance", (HttpContext c) => { lock (store.Gate) return Results.Ok(new { balance = c.Me().Balance }); });
        app.MapGet("/api/ballots/history", (int? limit, HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(c.Me().Ballots.AsEnumerable().Reverse().Take(Math.Clamp(limit ?? 50, 1, 500)).ToList());
        });
        app.MapPost("/api/ballots/spend", (BallotChange r, HttpContext c) =>
        {
            if (r.Amount <= 0) return Http.Error(400, "invalid_input");
            lock (store.Gate)
                return store.Spend(c.Me(), r.Amount, r.Reason ?? "Списание") ? Results.Ok(new { balance = c.Me().Balance }) : Http.Error(409, "insufficient_balance");
        });
        app.MapPost("/api/ballots/add", () => Http.Error(403, "forbidden"));
        app.MapGet("/api/ballots/packages", () => Results.Ok(packages));
        app.MapGet("/api/ballots/usage-examples", () => Results.Ok(new BalanceUsageSummary
        {
            PricingVersion = "stand-in",
            Examples =
            [
                new("Реферат, 10 страниц", GenerationCost(10, GenerationTier.Low), GenerationCost(10, GenerationTier.High), "Генерация работы"),
                new("Курсовая, 30 страниц", GenerationCost(30, GenerationTier.Low), GenerationCost(30, GenerationTier.High), "Генерация работы"),
                new("Решение задачи", 2, 6, "Решение"),
            ],
            Packages = packages.Select(p => new BalancePackageUsage(p.Title, p.Ballots, p.PriceRub, $"≈ {p.Ballots / GenerationCost(10, GenerationTier.Medium)} рефератов")).ToList(),
        }));
        IResult NewPayment(PaymentRequest r, HttpContext c)
        {
            var id = Guid.NewGuid().ToString("N");
            var details = new PaymentDetails
            {
                PaymentId = id, UserId = c.Me().Id, Status = PaymentStatus.Pending, Ballots = r.BallotsToBuy, PaidAmountRub = 0,
                SubscriptionPlanId = r.SubscriptionPlanId, Purpose = r.Purpose,
            };
            var internalId = string.IsNullOrWhiteSpace(r.InternalPaymentId) ? Guid.NewGuid().ToString("N") : r.InternalPaymentId;
            lock (store.Gate) { store.Payments[id] = details; store.Payments["internal:" + internalId] = details; }
            return Results.Ok(new PaymentResult
            {
                Success = true, PaymentId = id, InternalPaymentId = internalId, Status = PaymentStatus.Pending,
                PaymentUrl = $"{c.Request.Scheme}://{c.Request.Host}/pay/{id}",
            });
        }
        app.MapPost("/api/payments", NewPayment);
        IResult Payment(string key, HttpContext c)
        {
            lock (store.Gate)
                return store.Payments.TryGetValue(key, out var p) && p.UserId == c.Me().Id ? Results.Ok(p) : Http.Error(404, "not_found");
        }
        app.MapGet("/api/payments/{id}/status", (string id, HttpContext c) =>
        {
            lock (store.Gate)
                return store.Payments.TryGetValue(id, out var p) && p.UserId == c.Me().Id ? Results.Ok(p.Status) : Http.Error(404, "not_found");
        });
        app.MapGet("/api/payments/by-internal/{internalId}", (string internalId, HttpContext c) => Payment("internal:" + internalId, c));
        app.MapGet("/api/payments/{id}", (string id, HttpContext c) => Payment(id, c));
        app.MapGet("/pay/{id}", (string id) => Results.Content(
            "<html><body><h1>Оплата недоступна</h1><p>Тестовый сервер не принимает платежи; платёж " + System.Net.WebUtility.HtmlEncode(id) + " остаётся неоплаченным.</p></body></html>",
            "text/html; charset=utf-8"));

        // ---- subscriptions (unpaid unless a test activated a plan) ----
        app.MapGet("/api/subscriptions/plans", () => Results.Ok(store.Plans.EnabledPlans().Select(p => new SubscriptionPlanDto
        {
            PlanId = p.PlanId, DisplayName = p.DisplayName, BadgeLabel = p.BadgeLabel, PriceRub = p.PriceRub, MonthlyBonusBallots = p.MonthlyBonusBallots,
            Features = p.Limits.Select(l => new SubscriptionPlanFeatureDto
            {
                DisplayName = ZENVEVAN.Core.Subscriptions.SubscriptionFeatureCatalog.GetDisplayName(l.Key), MonthlyLimit = l.Value,
            }).ToList(),
            Highlights = [$"{p.MonthlyBonusBallots} бонусных баллов в месяц", "Ассистент входит в подписку"],
        }).ToList()));
        app.MapGet("/api/subscriptions/current", (HttpContext c) => { lock (store.Gate) return Results.Ok(store.Current(c.Me())); });
        app.MapGet("/api/subscriptions/usage", (HttpContext c) => { lock (store.Gate) return Results.Ok(store.UsageOf(c.Me())); });
        app.MapGet("/api/subscriptions/status", (HttpContext c) =>
        {
            lock (store.Gate)
            {
                var cur = store.Current(c.Me());
                return Results.Ok(new SubscriptionStatusDto
                {
                    SubscriptionsEnabled = cur.SubscriptionsEnabled, AssistantRequireSubscription = cur.AssistantRequireSubscription,
                    Active = new ActiveSubscriptionDto
                    {
                        IsActive = cur.IsActive, PlanType = cur.PlanId, DisplayName = cur.DisplayName, BadgeLabel = cur.BadgeLabel, Status = cur.Status,
                        RenewDate = cur.NextBillingAt, PeriodStart = cur.CurrentPeriodStart, PeriodEnd = cur.CurrentPeriodEnd,
                        CancelAtPeriodEnd = cur.CancelAtPeriodEnd, IsExpired = !cur.IsActive && c.Me().PlanId != "free",
                    },
                });
            }
        });
        app.MapPost("/api/subscriptions/refresh", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Ok(new SubscriptionRefreshResponseDto { Current = store.Current(c.Me()), Usage = store.UsageOf(c.Me()) });
        });
        app.MapGet("/api/subscriptions/transactions", (int? page, int? pageSize, HttpContext c) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            lock (store.Gate) return Results.Ok(c.Me().SubscriptionLog.AsEnumerable().Reverse().Skip((p - 1) * size).Take(size).ToList());
        });
        app.MapGet("/api/subscriptions/access/{task}", (string task, HttpContext c) =>
        {
            if (!Enum.TryParse<AssistantTaskType>(task, true, out var type)) return Http.Error(400, "invalid_task_type");
            lock (store.Gate) return Results.Ok(store.Access(c.Me(), type));
        });
        app.MapPost("/api/subscriptions/purchase", (SubscriptionPurchaseRequestDto r, HttpContext c) =>
        {
            var plan = store.Plans.FindPlan(r.PlanId);
            if (plan is null) return Results.Ok(new SubscriptionPurchaseResponseDto { Success = false, ErrorMessage = "plan_not_found" });
            var id = Guid.NewGuid().ToString("N");
            lock (store.Gate)
                store.Payments[id] = store.Payments["internal:" + id] = new PaymentDetails
                {
                    PaymentId = id, UserId = c.Me().Id, Status = PaymentStatus.Pending, SubscriptionPlanId = plan.PlanId, Purpose = "subscription",
                };
            return Results.Ok(new SubscriptionPurchaseResponseDto
            {
                Success = true, PaymentUrl = $"{c.Request.Scheme}://{c.Request.Host}/pay/{id}", InternalPaymentId = id, YooKassaPaymentId = null,
            });
        });
        app.MapPost("/api/subscriptions/cancel", (HttpContext c) =>
        {
            var u = c.Me();
            lock (store.Gate)
            {
                if (!u.Active) return Results.Ok(new SubscriptionCancelResponseDto { Success = false, ErrorMessage = "no_active_subscription" });
                u.CancelAtPeriodEnd = true;
                return Results.Ok(new SubscriptionCancelResponseDto { Success = true, AccessUntil = u.PeriodEnd, CancelAtPeriodEnd = true });
            }
        });
        app.MapGet("/api/assistant/features", (HttpContext c) =>
        {
            lock (store.Gate)
                return Results.Ok(Enum.GetValues<AssistantTaskType>().Select(t =>
                {
                    var a = store.Access(c.Me(), t);
                    return new AssistantFeatureQuotaDto
                    {
                        FeatureKey = ZENVEVAN.Core.Subscriptions.SubscriptionFeatureCatalog.FromAssistantTaskType(t), Enabled = true,
                        Used = a.Used ?? 0, Limit = a.Limit, Remaining = a.RemainingQuota, RenewDate = a.RenewDate,
                    };
                }).ToList());
        });

        // ---- analytics and campaign choice ----
        app.MapPost("/api/analytics/events", (JsonElement body) => { lock (store.Gate) store.Analytics.Add(body.Clone()); return Results.Accepted(); });
        app.MapGet("/api/campaign/choice", (HttpContext c) => { lock (store.Gate) return Results.Ok(new { shown = c.Me().CampaignShown }); });
        app.MapPost("/api/campaign/choice", (HttpContext c) => { lock (store.Gate) c.Me().CampaignShown = true; return Results.Ok(new { shown = true }); });

        // ---- test-only (never called by the program) ----
        app.MapPost("/test/ballots/credit", async (TestCredit r) =>
        {
            User? u;
            lock (store.Gate)
            {
                u = store.FindUser(r.Email);
                if (u is null || r.Amount <= 0) return Http.Error(404, "not_found");
                store.Credit(u, r.Amount, "Начисление модератором: тестовое пополнение");
            }
            await notify.BallotGranted(u.Id, r.Amount);
            return Results.Ok(new { balance = u.Balance });
        });
        app.MapPost("/test/subscriptions/activate", (TestPlan r) =>
        {
            lock (store.Gate)
            {
                var u = store.FindUser(r.Email);
                var plan = store.Plans.FindPlan(r.PlanId);
                if (u is null || plan is null) return Http.Error(404, "not_found");
                store.Activate(u, plan);
                return Results.Ok(store.Current(u));
            }
        });
        app.MapGet("/test/emails/{email}", (string email, HttpContext c) =>
        {
            lock (store.Gate)
                return store.FindUser(email) is { Code: { } code } u
                    ? Results.Ok(new { email, code, deletionLink = u.DeletionToken is null ? null : DeletionLink(c, u) })
                    : Http.Error(404, "not_found");
        });
    }

    /// <summary>Cost of a work in ballots: pages × tier factor.</summary>
    public static int GenerationCost(int pages, GenerationTier? tier) =>
        Math.Max(1, (int)Math.Ceiling(Math.Clamp(pages, 1, 200) * (tier switch { GenerationTier.Low => 0.5, GenerationTier.High => 2.0, _ => 1.0 })));
}

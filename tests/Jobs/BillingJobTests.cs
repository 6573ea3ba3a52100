using System.Windows.Input;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Баллы, подписка, оплата и paywall через view models программы, Infrastructure и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class BillingJobTests(StandInFixture server)
{

    /// <summary>
    /// Registers a ShowInfo answer that records each message's first argument and returns null. The
    /// returned list fills as dialogs are shown, so call this before running the command whose
    /// messages are checked.
    /// </summary>
    private static List<string> Infos(DesktopHost host)
    {
        var messages = new List<string>();
        host.Fake.Answers["ShowInfo"] = a => { messages.Add((string)a[0]!); return null; };
        return messages;
    }

    [Fact]
    public async Task Balance_ComesFromServer_RefreshedByHubPushAndButton()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            // Одна и та же BallotViewModel.BallotBalance показана на страницах Баланс, Аккаунт и Главная.
            var ballots = host.Get<BallotViewModel>();
            // The view model loads the balance on its own when it is created, so the test waits
            // for loading to finish before reading the starting 0.
            await Until(() => !ballots.IsLoadingBalance, "first load");
            Assert.Equal(0, ballots.BallotBalance);

            var session = host.Get<ClientSessionNotifications>();
            // A token that is already cancelled makes the start throw. The next call, with no
            // token, must still start the session, which shows that an aborted start does not
            // block a later one.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.StartAsync(new CancellationToken(true))); // вход прерван
            await session.StartAsync();
            await server.CreditAsync(email, 30); // /test/* шлёт ballotGranted через хаб
            // The balance goes from 0 to 30 with no command run by the test. It can only get there
            // through the hub notification that the server sends while the session is running.
            await Until(() => ballots.BallotBalance == 30, "hub ballotGranted -> IBallotBalanceRefreshSignal -> balance");
            // The session is stopped before the next credit, so the extra 5 can reach the view
            // model only through the refresh command, not through a hub push.
            await session.StopAsync();

            await server.CreditAsync(email, 5);
            await Run(ballots.RefreshBalanceCommand); // кнопка «Обновить баланс»; активация маршрута вызывает RefreshBalanceAsync
            // 30 from the hub credit plus 5 from this credit gives 35.
            await Until(() => ballots.BallotBalance == 35, "refresh button");

            var sessionBalance = host.Get<SessionBallotBalance>(); // опрос при открытии Главной
            // SessionBallotBalance keeps its own value, which is polled separately from
            // BallotViewModel. It must show the same 35.
            await sessionBalance.PollAsync();
            Assert.Equal(35, sessionBalance.Available);
        }
    }

    [Fact]
    public async Task Balance_KeepsLastKnownValue_WhenServerFails()
    {
        // The handler lambda captures this flag. Setting it to false makes the balance route fall
        // through to the 503 case.
        var up = true; // сбой сервера, которого заместитель не изображает: поддельный ответ 503
        // The switch matches the request path without its leading slash. Login returns a token
        // pair, the balance returns 7 while the flag is up, and every other request gets a 503
        // response.
        using var host = new DesktopHost(request => Task.FromResult(request.RequestUri!.AbsolutePath.TrimStart('/') switch
        {
            "api/auth/login" => DesktopHost.Json(new AuthResponse { Token = "acc", RefreshToken = "ref", UserId = "u1", Email = "s@uni.ru", Expires = DateTime.UtcNow.AddHours(1) }),
            "api/ballots/balance" when up => DesktopHost.Json(new { balance = 7 }),
            _ => DesktopHost.Json(new { code = "unavailable" }, System.Net.HttpStatusCode.ServiceUnavailable),
        }));
        Assert.True(await host.Get<IAuthenticationService>().LoginAsync("s@uni.ru", "pass1word"));
        var ballots = host.Get<BallotViewModel>();
        // Waits for both the value and the end of loading, so the failing refresh below starts
        // from a finished first load.
        await Until(() => ballots.BallotBalance == 7 && !ballots.IsLoadingBalance, "first load");
        up = false;
        await Run(ballots.RefreshBalanceCommand);
        Assert.Equal(7, ballots.BallotBalance); // не «-1 баллов»
    }

    [Fact]
    public async Task History_ListsServerTransactionsNewestFirst()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            // Registered before the first history command so the empty-history message is
            // captured.
            var infos = Infos(host);
            var ballots = host.Get<BallotViewModel>();
            await Run(ballots.ShowHistoryCommand);
            Assert.Empty(ballots.Transactions);
            Assert.Equal("История транзакций пуста.", Assert.Single(infos));

            await server.CreditAsync(email, 12);
            // Activating a plan adds a second transaction after the credit of 12.
            await server.ActivatePlanAsync(email, "student"); // +10 бонусных баллов
            await Run(ballots.ShowHistoryCommand);
            // The newer transaction (the plan bonus of 10) comes before the older credit of 12.
            Assert.Equal([10, 12], ballots.Transactions.Select(t => t.Amount));
            Assert.Contains("Student", ballots.Transactions[0].Reason);
            // The last info message summarises the history and shows the credit with a plus sign.
            Assert.Contains("+12", infos[^1]);
        }
    }

    [Fact]
    public async Task BuyBallots_ConsentFirst_ThenPaymentInBrowser_WhichNeverCompletes()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            object?[]? offer = null;
            BallotPackage? bought = null;
            // Stores the whole argument array so the usage summary (the third argument) can be
            // checked later. It picks the first ballot package and a null plan, which sends the
            // flow down the package-purchase path.
            host.Fake.Answers["SelectPurchaseAsync"] = a => { offer = a; return new PurchaseSelection(((IEnumerable<BallotPurchasePackage>)a[0]!).First(), null); };
            host.Fake.Answers["ShowLegalAsync"] = _ => true;
            // Records the package that was passed on and returns false, meaning the purchase did
            // not complete.
            host.Fake.Answers["PurchasePackageAsync"] = a => { bought = (BallotPackage)a[0]!; return false; };
            var ballots = host.Get<BallotViewModel>();
            await Run(ballots.BuyBallotsCommand);

            Assert.Equal(["Старт", "Стандарт", "Максимум"], ballots.PurchasePackages.Select(p => p.Title));
            Assert.NotEmpty(((BalanceUsageSummary)offer![2]!).Examples);
            // Filters Calls down to the three dialogs to check their order: selection first, then
            // consent, then payment.
            Assert.Equal(["SelectPurchaseAsync", "ShowLegalAsync", "PurchasePackageAsync"],
                host.Fake.Calls.Where(c => c is "SelectPurchaseAsync" or "ShowLegalAsync" or "PurchasePackageAsync"));
            // The first package has 50 ballots for 199 rubles.
            Assert.Equal((50, 199m), (bought!.Ballots, bought.PriceRub));
            // Accepting the legal dialog must also save the consent where the consent service can
            // read it back.
            Assert.True(await host.Get<ILegalConsentService>().IsCurrentConsentAcceptedAsync()); // согласие записано на сервере

            // Дальше — как BallotUiService (003): платёж создаёт сервер, форма открывается в браузере, возврат на 127.0.0.1:7891.
            var payments = host.Get<IPaymentService>();
            // The same identifier is used as both the idempotency key and the internal payment id.
            var id = Guid.NewGuid().ToString("N");
            var payment = await payments.CreatePaymentAsync(new PaymentRequest
            {
                UserId = host.Get<IAuthenticationService>().UserId!, AmountRub = bought.PriceRub, BallotsToBuy = bought.Ballots,
                Description = bought.Description, IdempotencyKey = id, InternalPaymentId = id,
            });
            Assert.StartsWith(server.BaseUrl, payment.PaymentUrl);
            Assert.Contains("неоплаченным", await server.Server.GetStringAsync(payment.PaymentUrl));
            // await using disposes the listener at the end of the block, so the port is freed
            // before the test goes on.
            await using (var returnPage = DesktopPaymentReturnListener.TryStart(NullLogger.Instance, 7891))
            {
                Assert.NotNull(returnPage);
                using var browser = new HttpClient();
                Assert.Contains("Вернитесь", await browser.GetStringAsync("http://127.0.0.1:7891/signin-payment"));
            }
            // The payment page was only fetched and never paid, so the payment stays Pending and
            // the balance does not change from 0.
            Assert.Equal(PaymentStatus.Pending, await payments.CheckPaymentStatusAsync(payment.PaymentId));
            await Run(ballots.RefreshBalanceCommand);
            Assert.Equal(0, ballots.BallotBalance);
        }
    }

    [Fact]
    public async Task BuyBallots_DeclinedConsent_StartsNoPayment()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            // Picks the last package and declines the legal dialog.
            host.Fake.Answers["SelectPurchaseAsync"] = a => new PurchaseSelection(((IEnumerable<BallotPurchasePackage>)a[0]!).Last(), null);
            host.Fake.Answers["ShowLegalAsync"] = _ => false;
            await Run(host.Get<BallotViewModel>().BuyBallotsCommand);
            Assert.Contains("ShowLegalAsync", host.Fake.Calls);
            Assert.DoesNotContain("PurchasePackageAsync", host.Fake.Calls);
            // Because consent was declined, no consent may be saved and no purchase dialog may
            // open.
            Assert.False(await host.Get<ILegalConsentService>().IsCurrentConsentAcceptedAsync());
        }
    }

    [Fact]
    public async Task ChoosePlan_GoesToPlanPurchase_WhichStaysUnpaid()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            SubscriptionPlanDto? chosen = null;
            // Returns both the first package and the student_plus plan. A non-null plan sends the
            // flow to PurchasePlanAsync instead of the package purchase.
            host.Fake.Answers["SelectPurchaseAsync"] = a => new PurchaseSelection(
                ((IEnumerable<BallotPurchasePackage>)a[0]!).First(), ((IEnumerable<SubscriptionPlanDto>)a[1]!).Single(p => p.PlanId == "student_plus"));
            // Records the chosen plan and reports the purchase as not completed.
            host.Fake.Answers["PurchasePlanAsync"] = a => { chosen = a[0] as SubscriptionPlanDto; return false; };
            await Run(host.Get<BallotViewModel>().BuyBallotsCommand);
            Assert.Equal(("student_plus", 499m), (chosen!.PlanId, chosen.PriceRub));
            Assert.DoesNotContain("PurchasePackageAsync", host.Fake.Calls);

            // Как SubscriptionUiService (003): сервер создаёт платёж за тариф; он не оплачивается, тариф не активен.
            var purchase = await host.Get<ISubscriptionClient>().PurchaseAsync(chosen.PlanId, Guid.NewGuid().ToString("N"));
            Assert.True(purchase.Success);
            Assert.StartsWith(server.BaseUrl, purchase.PaymentUrl);
            var state = host.Get<ISubscriptionStateService>();
            await state.RefreshAsync();
            // The plan payment was created but never paid, so a state refresh must still show no
            // active subscription.
            Assert.False(state.Current.IsActive);

            await host.Get<SubscriptionViewModel>().UpgradeCommand.ExecuteAsync(null); // «Выбрать тариф» на вкладке подписки
            Assert.Contains("ShowPurchaseDialogAsync", host.Fake.Calls);
        }
    }

    [Fact]
    public async Task Subscription_ShowsPlanUsageAndTransactions_AfterRefresh()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<SubscriptionViewModel>();
            await vm.RefreshCommand.ExecuteAsync(null);
            // With no plan, the labels show the free state and cancelling is disabled.
            Assert.Equal(("Free", "Нет активной подписки"), (vm.PlanLabel, vm.StatusLabel));
            Assert.False(vm.CancelCommand.CanExecute(null)); // нечего отменять

            await server.ActivatePlanAsync(email, "student");
            await vm.RefreshCommand.ExecuteAsync(null);
            Assert.Equal(("Student", "Активна"), (vm.PlanLabel, vm.StatusLabel));
            Assert.NotEqual("—", vm.PeriodEndLabel);
            // The active plan gives a DocumentAnalysis quota, and none of it has been used yet.
            Assert.Contains(vm.UsageItems, u => u.FeatureKey == "DocumentAnalysis" && u.UsageLabel == "0 / 35");
            var started = Assert.Single(vm.Transactions);
            // Activation adds exactly one transaction: the connection charge together with the 10
            // bonus ballots.
            Assert.Equal(("Подключение", "299 ₽", 10), (started.TypeLabel, started.AmountLabel, started.BallotsGranted));
        }
    }

    [Fact]
    public async Task CancelRenewal_AfterConfirmation_KeepsAccessToPeriodEnd()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            await server.ActivatePlanAsync(email, "student");
            var vm = host.Get<SubscriptionViewModel>();
            await vm.RefreshCommand.ExecuteAsync(null);

            // The first confirmation is declined, and the flag must stay false.
            host.Fake.Answers["ShowConfirmationAsync"] = _ => false; // передумал
            await vm.CancelCommand.ExecuteAsync(null);
            Assert.False(vm.CancelAtPeriodEnd);

            host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
            await vm.CancelCommand.ExecuteAsync(null);
            Assert.True(vm.CancelAtPeriodEnd);
            // After confirmation, the status says access lasts to the end of the period and no
            // next billing is shown.
            Assert.Equal(("Отменена — доступ до конца периода", "Не запланировано"), (vm.StatusLabel, vm.NextBillingLabel));
            // Once renewal is cancelled, the cancel command stays disabled, so it cannot be run
            // twice.
            Assert.False(vm.CancelCommand.CanExecute(null));
            // Cancelling renewal keeps the subscription active until the period ends.
            Assert.True(host.Get<ISubscriptionStateService>().Current.IsActive);
        }
    }

    [Fact]
    public async Task Paywall_OnEveryAssistantScreen_UntilPlanActivated()
    {
        var (host, email) = await server.SignedInAsync();
        using (host)
        {
            await host.Get<ISubscriptionStateService>().SyncAfterLoginAsync(); // так делает App после входа
            var interview = host.Get<InterviewViewModel>();
            // One gate presenter from each of the nine assistant view models. The interview view
            // model is kept in its own variable so its StartCommand can also be checked.
            SubscriptionGatePresenter[] gates =
            [
                host.Get<DocumentAnalysisViewModel>().Subscription, host.Get<DefensePrepViewModel>().Subscription,
                host.Get<ExamHubViewModel>().Subscription, host.Get<PracticeWizardViewModel>().Subscription,
                host.Get<ResumeViewModel>().Subscription, interview.Subscription, host.Get<KnowledgeBaseViewModel>().Subscription,
                host.Get<MentorChatViewModel>().Subscription, host.Get<PresentationWizardViewModel>().Subscription,
            ];
            foreach (var gate in gates) await gate.RefreshAsync(); // GET /api/subscriptions/access/{T}
            // Without a plan, every gate shows the paywall, the panel and the subscribe button,
            // and refuses to run.
            Assert.All(gates, g => Assert.True(g.ShowPaywall && g.ShowSubscriptionPanel && g.ShowSubscribeButton && !g.CanRun()));
            Assert.False(interview.StartCommand.CanExecute(null));

            // Counts CanExecuteChanged events, to show that the plan change re-enables commands
            // without the user doing anything.
            var raised = 0;
            interview.StartCommand.CanExecuteChanged += (_, _) => raised++;
            await server.ActivatePlanAsync(email, "student");
            await host.Get<SubscriptionViewModel>().RefreshCommand.ExecuteAsync(null); // «Обновить подписку»
            // Only the subscription view model was refreshed, yet every gate flips. This shows
            // that the gates read the shared subscription state rather than only their own last
            // refresh.
            Assert.All(gates, g => Assert.True(!g.ShowPaywall && g.ShowIncludedBadge && g.CanRun()));
            Assert.True(raised > 0);
            Assert.True(interview.StartCommand.CanExecute(null));

            // Each gate is refreshed explicitly so its status line shows the active plan's name.
            foreach (var gate in gates) await gate.RefreshAsync();
            Assert.All(gates, g => Assert.True(g.CanRun() && g.StatusLine.Contains("Student")));
        }
    }

    [Fact]
    public async Task Paywall_StaysClosed_BeforeSignIn_AndWithoutServer()
    {
        // This host has never signed in. Its view models are built before any login and must keep
        // the paywall closed.
        using var signedOut = new DesktopHost(server.BaseUrl); // экраны-синглтоны, построенные до входа
        var early = signedOut.Get<InterviewViewModel>();
        await early.Subscription.RefreshAsync();
        Assert.True(early.Subscription.ShowPaywall);
        Assert.False(early.StartCommand.CanExecute(null));

        using var offline = new DesktopHost("http://127.0.0.1:9"); // сервер недоступен
        // The sync after login runs against an unreachable server. The test expects a failed sync
        // or gate refresh to leave the paywall closed.
        await offline.Get<ISubscriptionStateService>().SyncAfterLoginAsync();
        var gate = offline.Get<DocumentAnalysisViewModel>().Subscription;
        await gate.RefreshAsync();
        Assert.True(gate.ShowPaywall && !gate.CanRun());
    }
}

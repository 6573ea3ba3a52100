/*
 * Keeps a ballot balance in step with IBallotService and runs purchase, spend, add and history
 * flows for the view, reporting failures through the logger, IErrorHandler and notifications.
 * Balance reads all go through RefreshBalanceAsync, which lets only one request run at a time and
 * folds overlapping requests into a single follow-up pass, driven by the _balanceRefreshPending
 * flag. BuyBallotsAsync loads the package catalog, optional subscription plans and usage examples,
 * then opens a selection dialog, then routes to either a plan or a package purchase. A package
 * purchase goes through the legal-consent check first. The second class turns four commands into
 * route and key pairs and raises them through an event.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace ZenveVan.Desktop.ViewModels
{
    public class BallotViewModel : ViewModelBase
    {
        private readonly IBallotService _ballotService;
        private readonly IBallotUiService _ballotUiService;
        private readonly IUserNotificationService _notificationService;
        private readonly ILogger<BallotViewModel> _logger;
        private readonly IErrorHandler _errorHandler;
        private readonly BallotSystemOptions _ballotSystemOptions;
        private int _ballotBalance;
        private bool _isLoadingBalance;
        private bool _isProcessingPurchase;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly ILegalConsentService _legalConsentService;
        private readonly IServiceProvider _serviceProvider;
        private readonly LegalUrlsOptions _legalUrlsOptions;
        private readonly IBallotBalanceRefreshSignal _balanceRefreshSignal;
        private readonly ISubscriptionStateService _subscriptionState;
        /// <summary>
        /// Set when a refresh is requested while another is in flight, or when the external signal
        /// fires; the running refresh loops once more instead of starting a parallel request.
        /// </summary>
        private bool _balanceRefreshPending;

        public BallotViewModel(
            IBallotService ballotService,
            IBallotUiService ballotUiService,
            IUserNotificationService notificationService,
            ILogger<BallotViewModel> logger,
            IErrorHandler errorHandler,
            BallotSystemOptions ballotSystemOptions,
            ICurrentUserAccessor currentUserAccessor,
            ILegalConsentService legalConsentService,
            IServiceProvider serviceProvider,
            LegalUrlsOptions legalUrlsOptions,
            IBallotBalanceRefreshSignal balanceRefreshSignal,
            ISubscriptionStateService subscriptionState)
        {
            _ballotService = ballotService;
            _ballotUiService = ballotUiService;
            _notificationService = notificationService;
            _logger = logger;
            _errorHandler = errorHandler;
            _ballotSystemOptions = ballotSystemOptions;
            _currentUserAccessor = currentUserAccessor;
            _legalConsentService = legalConsentService;
            _serviceProvider = serviceProvider;
            _legalUrlsOptions = legalUrlsOptions;
            _balanceRefreshSignal = balanceRefreshSignal;
            _subscriptionState = subscriptionState;
            // The signal can fire off the UI thread, so the refresh is posted to it; the discarded
            // task reports its own errors through its catch block.
            _balanceRefreshSignal.RefreshRequested += (_, _) => UiThread.BeginInvoke(() => _ = RefreshBalanceAsync());
            Transactions = new ObservableCollection<BallotTransaction>();
            // Seeded from options so the list is not empty before BuyBallotsAsync replaces it with
            // the server catalog.
            PurchasePackages = new ObservableCollection<BallotPurchasePackage>(ballotSystemOptions.PurchasePackages);

            RefreshBalanceCommand = new AsyncRelayCommand(RefreshBalanceAsync);
            BuyBallotsCommand = new AsyncRelayCommand(BuyBallotsAsync);
            ShowHistoryCommand = new AsyncRelayCommand(ShowHistoryAsync);

            // Fire-and-forget initial load. RefreshBalanceAsync catches its own exceptions, so
            // nothing is lost by discarding the task.
            _ = RefreshBalanceAsync();
        }

        public int BallotBalance
        {
            get => _ballotBalance;
            private set => SetProperty(ref _ballotBalance, value);
        }

        public bool IsLoadingBalance
        {
            get => _isLoadingBalance;
            private set => SetProperty(ref _isLoadingBalance, value);
        }

        public bool IsProcessingPurchase
        {
            get => _isProcessingPurchase;
            private set => SetProperty(ref _isProcessingPurchase, value);
        }

        public ObservableCollection<BallotTransaction> Transactions { get; }

        public ObservableCollection<BallotPurchasePackage> PurchasePackages { get; }

        public ICommand RefreshBalanceCommand { get; }

        public ICommand BuyBallotsCommand { get; }

        public ICommand ShowHistoryCommand { get; }

        /// <summary>
        /// A call made while loading only sets the pending flag and returns at once, so an awaiting
        /// caller may resume before the newer balance is shown. Trace: refresh A is awaiting the
        /// server and the signal triggers B. B sets pending and returns. A's result is then
        /// discarded because pending is true. The loop clears the flag, fetches again and assigns
        /// that value.
        /// </summary>
        public async Task RefreshBalanceAsync()
        {
            if (IsLoadingBalance)
            {
                _balanceRefreshPending = true;
                return;
            }

            IsLoadingBalance = true;

            try
            {
                // Consolidate the at-most-one follow-up requested by a concurrent
                // payment/server reconciliation. This preserves ordering without
                // creating an unbounded queue or cancelling an in-flight scope.
                do
                {
                    _balanceRefreshPending = false;
                    var userId = _currentUserAccessor.GetRequiredUserId();
                    // Each pass gets its own 20-second limit; on expiry the cancellation is
                    // swallowed silently by the catch below.
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var balance = await _ballotService.GetBalanceAsync(userId, deadline.Token);
                    // -1: сервер недоступен — остаётся последний известный баланс.
                    if (balance >= 0 && !_balanceRefreshPending && userId == _currentUserAccessor.GetRequiredUserId())
                    {
                        // Besides the -1 check, the value is skipped if a newer request arrived
                        // during the await or the signed-in user changed, so a stale or other-user
                        // balance is never shown.
                        BallotBalance = balance;
                    }
                }
                while (_balanceRefreshPending && !ApplicationLifecycle.IsShuttingDown);
            }
            catch (Exception ex)
            {
                // Cancellation, including the 20-second deadline, and disposal during shutdown end
                // the refresh quietly, with no log or user-facing error.
                if (ApplicationLifecycle.IsShuttingDown || ex is OperationCanceledException or ObjectDisposedException) return;
                _logger.LogError(ex, "Ошибка загрузки баланса баллов");
                _errorHandler.Handle(ex, "загрузка баланса");
            }
            finally
            {
                IsLoadingBalance = false;
                // The flag can still be set here if an exception broke the loop after a new
                // request arrived. A fresh call is started, and it runs because IsLoadingBalance
                // was just cleared.
                if (_balanceRefreshPending && !ApplicationLifecycle.IsShuttingDown)
                {
                    _balanceRefreshPending = false;
                    _ = RefreshBalanceAsync();
                }
            }
        }

        /// <summary>
        /// Returns false both when the service refuses the spend, shown as insufficient ballots,
        /// and when any exception is handled.
        /// </summary>
        public async Task<bool> SpendBallotsAsync(int amount, string reason)
        {
            try
            {
                var userId = _currentUserAccessor.GetRequiredUserId();
                var success = await _ballotService.SpendBallotsAsync(
                    userId,
                    amount,
                    reason,
                    CancellationToken.None);
                if (success)
                {
                    // If another refresh is already running, this await returns immediately and
                    // the balance updates when that one finishes.
                    await RefreshBalanceAsync();
                    _notificationService.ShowInfo($"Списано {amount} баллов: {reason}");
                }
                else
                {
                    _notificationService.ShowError($"Недостаточно баллов для списания {amount}");
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка списания баллов");
                _errorHandler.Handle(ex, "списание баллов");
                return false;
            }
        }

        public async Task AddBallotsAsync(int amount, string reason)
        {
            try
            {
                var userId = _currentUserAccessor.GetRequiredUserId();
                await _ballotService.AddBallotsAsync(userId, amount, reason, null, CancellationToken.None);
                await RefreshBalanceAsync();
                _notificationService.ShowInfo($"Добавлено {amount} баллов: {reason}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка добавления баллов");
                _errorHandler.Handle(ex, "добавление баллов");
            }
        }

        private async Task BuyBallotsAsync()
        {
            // Re-entry guard against double clicks; the finally block clears it on every exit
            // path, including the early returns.
            if (IsProcessingPurchase) return;
            IsProcessingPurchase = true;

            try
            {
                ZENVEVAN.Core.DTO.Subscriptions.SubscriptionPlanDto? selectedPlan = null;
                // The single source of truth for ballot packages. It is required
                // and deliberately independent of the optional subscription
                // catalog: feature/profile outages must not suppress payment.
                using (var priceDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    // A null catalog aborts the whole purchase through the outer catch. The
                    // collection is refilled in place so bindings keep the same instance.
                    var packages = await _ballotService.GetPurchasePackagesAsync(priceDeadline.Token)
                        ?? throw new InvalidOperationException("purchase_catalog_unavailable");
                    PurchasePackages.Clear();
                    foreach (var item in packages) PurchasePackages.Add(item);
                }

                // Plans are fetched only when none are cached. Only HTTP and cancellation failures
                // are tolerated; any other exception aborts the purchase.
                if (_subscriptionState.Plans.Count == 0)
                {
                    try
                    {
                        using var subscriptionDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        await _subscriptionState.SyncAfterLoginAsync(subscriptionDeadline.Token);
                    }
                    catch (Exception subscriptionEx) when (subscriptionEx is HttpRequestException or OperationCanceledException)
                    {
                        _logger.LogWarning("Subscription display unavailable; ballot packages remain available.");
                    }
                }

                // Gives the dialog a current balance, unless a refresh is already running, in
                // which case the value shown may lag.
                await RefreshBalanceAsync();

                ZENVEVAN.Core.DTO.BalanceUsageSummary? usage = null;
                try
                {
                    using var usageDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // Purely informational: any failure within the 5-second limit leaves usage
                    // null and the dialog still opens.
                    usage = await _ballotService.GetUsageExamplesAsync(usageDeadline.Token);
                }
                catch (Exception)
                {
                    _logger.LogWarning("Display-only usage examples unavailable; canonical purchase remains available.");
                }
                // A null selection means the dialog was dismissed; both selectedPackage and
                // selectedPlan then stay null and the method returns at the package check.
                var selection = await _serviceProvider.GetRequiredService<IDesktopDialogs>()
                        .SelectPurchaseAsync(PurchasePackages, _subscriptionState.Plans, usage, BallotBalance, false);
                var selectedPackage = selection?.Package;
                selectedPlan = selection?.Plan;

                // A chosen plan takes precedence over a package; the plan flow is handed to
                // ISubscriptionUiService and the method returns whatever the outcome.
                if (selectedPlan is not null)
                {
                    var subscriptionUiService = _serviceProvider.GetRequiredService<ISubscriptionUiService>();
                    var subscriptionOutcome = await subscriptionUiService.PurchasePlanAsync(selectedPlan, CancellationToken.None);
                    if (subscriptionOutcome)
                    {
                        await RefreshBalanceAsync();
                    }
                    return;
                }

                if (selectedPackage is null) return;

                // Consent is checked only after a package is chosen, so dismissing the dialog
                // never triggers consent network calls.
                if (!await EnsureLegalConsentBeforePaymentAsync()) return;

                // Example: blank title, 100 ballots at 499 rubles gives "Пакет баллов: 100 баллов
                // за 499 ₽"; the "0" format rounds the price to whole rubles.
                var title = string.IsNullOrWhiteSpace(selectedPackage.Title) ? "Пакет баллов" : selectedPackage.Title;
                var package = new BallotPackage(
                    selectedPackage.Ballots,
                    selectedPackage.PriceRub,
                    $"{title}: {selectedPackage.Ballots} баллов за {selectedPackage.PriceRub:0} ₽");

                // The balance is refreshed only on a reported success; a false outcome leaves the
                // shown balance untouched.
                var purchaseOutcome = await _ballotUiService.PurchasePackageAsync(package, CancellationToken.None);
                if (purchaseOutcome)
                {
                    await RefreshBalanceAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка покупки баллов");
                _errorHandler.Handle(ex, "покупка баллов");
            }
            finally
            {
                IsProcessingPurchase = false;
            }
        }

        /// <summary>
        /// The document refresh and acceptance check share one 20-second token. Recording gets a
        /// fresh one so time spent reading the dialog does not use it up. Returns false only when
        /// the user declines; service exceptions propagate to BuyBallotsAsync's handler.
        /// </summary>
        private async Task<bool> EnsureLegalConsentBeforePaymentAsync()
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _legalConsentService.RefreshDocumentVersionsAsync(deadline.Token);
            if (await _legalConsentService.IsCurrentConsentAcceptedAsync(deadline.Token))
                return true;

            var accepted = await _serviceProvider.GetRequiredService<IDesktopDialogs>().ShowLegalAsync();
            if (!accepted) return false;
            using var recordDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _legalConsentService.RecordConsentAsync(recordDeadline.Token);
            return true;
        }

        /// <summary>
        /// Replaces Transactions with the service result, passing 50 as the size argument. It then
        /// shows at most the first 10 entries in the order returned.
        /// </summary>
        private async Task ShowHistoryAsync()
        {
            try
            {
                var userId = _currentUserAccessor.GetRequiredUserId();
                var history = await _ballotService.GetHistoryAsync(userId, 50, CancellationToken.None);
                Transactions.Clear();
                foreach (var transaction in history)
                {
                    Transactions.Add(transaction);
                }

                if (Transactions.Count == 0)
                {
                    _notificationService.ShowInfo("История транзакций пуста.");
                    return;
                }

                // "+0;-0" puts a sign on every amount, for example 25 gives "+25", -10 gives
                // "-10", and zero uses the first section, giving "+0".
                var summary = string.Join(Environment.NewLine, Transactions.Take(10).Select(t => $"{t.Timestamp:g}: {t.Amount:+0;-0} — {t.Reason}"));
                _notificationService.ShowInfo($"Последние транзакции:{Environment.NewLine}{summary}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка загрузки истории транзакций");
                _errorHandler.Handle(ex, "загрузка истории транзакций");
            }
        }
    }

    /// <summary>
    /// Each command raises ChoiceCompleted with a route and a key. Generation and gost share
    /// AppRoute.Generation and differ only by key. With no subscriber the null-conditional invoke
    /// does nothing.
    /// </summary>
    public sealed class CampaignChoiceViewModel : ViewModelBase
    {
        public event Action<AppRoute, string>? ChoiceCompleted;
        public ICommand ChooseGenerationCommand { get; }
        public ICommand ChooseDefenseCommand { get; }
        public ICommand ChooseGostCommand { get; }
        public ICommand SkipCommand { get; }
        public CampaignChoiceViewModel()
        {
            ChooseGenerationCommand = new RelayCommand<object?>(_ => Complete(AppRoute.Generation, "generation"));
            ChooseDefenseCommand = new RelayCommand<object?>(_ => Complete(AppRoute.Defense, "defense"));
            ChooseGostCommand = new RelayCommand<object?>(_ => Complete(AppRoute.Generation, "gost"));
            SkipCommand = new RelayCommand<object?>(_ => Complete(AppRoute.Home, "skip"));
        }

        private void Complete(AppRoute route, string choiceKey) => ChoiceCompleted?.Invoke(route, choiceKey);
    }
}

/*
 * Shows the ballot balance and runs a package purchase from start to finish.
 * ShowPurchaseDialogAsync loads the server catalog and optional usage examples, lets the user pick
 * a package and requires legal consent. It then passes a relabeled package to
 * PurchasePackageAsync. That method asks the payment service to create a payment. PaymentWait
 * opens the payment URL in the browser and polls the status every three seconds while a waiting
 * dialog is shown, for at most fifteen minutes. Only a confirmed payment refreshes the local
 * balance and signals other balance views.
 */
using ZenveVan.Desktop.Services;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Баланс баллов и покупка пакетов: платёж создаёт сервер, форма оплаты открывается в браузере
/// (возврат — страница 127.0.0.1:7891/signin-payment), а покупка считается оплаченной только
/// когда сервер вернул статус Succeeded.
/// </summary>
public sealed class BallotUiService : IBallotUiService
{
    private readonly IBallotService _ballots;
    private readonly IPaymentService _payments;
    private readonly ICurrentUserAccessor _user;
    private readonly ILegalConsentService _legal;
    private readonly IDesktopDialogs _dialogs;
    private readonly IBallotBalanceRefreshSignal _refresh;
    private readonly WindowContext _context;

    public BallotUiService(IBallotService ballots, IPaymentService payments, ICurrentUserAccessor user,
        ILegalConsentService legal, IDesktopDialogs dialogs, IBallotBalanceRefreshSignal refresh,
        BallotSystemOptions options, WindowContext context)
    {
        _ballots = ballots;
        _payments = payments;
        _user = user;
        _legal = legal;
        _dialogs = dialogs;
        _refresh = refresh;
        _context = context;
        // Packages from configuration; a blank title becomes "N баллов", e.g. 100 ballots with no
        // title gives "100 баллов". ShowPurchaseDialogAsync does not use this list; it reads the
        // server catalog.
        AvailablePackages = options.PurchasePackages
            .Select(p => new BallotPackage(p.Ballots, p.PriceRub, string.IsNullOrWhiteSpace(p.Title) ? $"{p.Ballots} баллов" : p.Title))
            .ToList();
    }

    public int Balance { get; private set; }

    public event EventHandler<int>? BalanceChanged;

    public IReadOnlyList<BallotPackage> AvailablePackages { get; }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var balance = await _ballots.GetBalanceAsync(_user.GetRequiredUserId(), cancellationToken);
        if (balance < 0) return; // сеть недоступна: остаётся последний известный баланс
        Balance = balance;
        // Raised on every successful refresh, even when the value is unchanged.
        BalanceChanged?.Invoke(this, balance);
    }

    public async Task<bool> ShowPurchaseDialogAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await _ballots.GetPurchasePackagesAsync(cancellationToken);
        if (catalog is null)
        {
            _context.Notify("Пакеты баллов сейчас недоступны. Повторите позже.", InfoBarSeverity.Warning);
            return false;
        }
        BalanceUsageSummary? usage = null;
        // Usage examples are optional: network errors and timeouts leave usage null and the dialog
        // opens without them, while other exceptions propagate.
        try { usage = await _ballots.GetUsageExamplesAsync(cancellationToken); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        // The cached Balance is passed as it is, without a refresh first.
        var selection = await _dialogs.SelectPurchaseAsync(catalog, [], usage, Balance);
        // A null selection, or one without a package, means the user backed out and nothing is
        // charged.
        if (selection?.Package is not { } chosen) return false;
        if (!await SubscriptionUiService.EnsureConsentAsync(_legal, _dialogs, cancellationToken)) return false;
        var title = string.IsNullOrWhiteSpace(chosen.Title) ? "Пакет баллов" : chosen.Title;
        // The description is rebuilt from the chosen entry, e.g. title "Старт", 100 ballots and
        // 490 ₽ give "Старт: 100 баллов за 490 ₽"; format "0" rounds the price to whole roubles.
        return await PurchasePackageAsync(
            new BallotPackage(chosen.Ballots, chosen.PriceRub, $"{title}: {chosen.Ballots} баллов за {chosen.PriceRub:0} ₽"),
            cancellationToken);
    }

    public async Task<bool> PurchasePackageAsync(BallotPackage package, CancellationToken cancellationToken = default)
    {
        // One GUID serves as both the idempotency key and the internal id; each call makes a new
        // one, so a repeated call creates a separate payment.
        var internalId = Guid.NewGuid().ToString("N");
        var payment = await _payments.CreatePaymentAsync(new PaymentRequest
        {
            UserId = _user.GetRequiredUserId(),
            AmountRub = package.PriceRub,
            BallotsToBuy = package.Ballots,
            Description = package.Description,
            IdempotencyKey = internalId,
            InternalPaymentId = internalId,
            Purpose = "ballot_purchase"
        }, cancellationToken);
        // All three are required: the id is needed for polling and the URL for the browser.
        if (!payment.Success || string.IsNullOrWhiteSpace(payment.PaymentId) || string.IsNullOrWhiteSpace(payment.PaymentUrl))
        {
            _context.Notify("Не удалось создать платёж. Повторите позже.", InfoBarSeverity.Error);
            return false;
        }
        // Maps the server status to PaymentWait's three-way result: true ends polling as paid,
        // false ends it as not paid, and null (pending or unknown) keeps polling.
        var paid = await PaymentWait.RunAsync(_context, payment.PaymentUrl, async token =>
            await _payments.CheckPaymentStatusAsync(payment.PaymentId, token) switch
            {
                PaymentStatus.Succeeded => true,
                PaymentStatus.Canceled or PaymentStatus.Failed or PaymentStatus.Expired or PaymentStatus.Refunded => false,
                _ => null
            }, cancellationToken);
        if (!paid) return false;
        _context.Notify($"Оплата подтверждена: {package.Ballots} баллов зачисляются на баланс.", InfoBarSeverity.Success);
        // The local refresh runs before the shared signal; if it throws, the signal is skipped and
        // the exception reaches the caller.
        await RefreshAsync(cancellationToken);
        _refresh.RequestRefresh();
        return true;
    }
}

/// <summary>
/// Ожидание оплаты: открывает страницу платежа в браузере и, пока открыт диалог ожидания,
/// опрашивает сервер. <c>true</c> — только если сервер подтвердил оплату.
/// </summary>
internal static class PaymentWait
{
    /// <summary>
    /// Runs the browser launch and the dialog on the UI thread while a background loop polls the
    /// status. Each side stops the other: a final poll result hides the dialog, and a closed dialog
    /// cancels the loop in finally.
    /// </summary>
    public static async Task<bool> RunAsync(WindowContext context, string paymentUrl,
        Func<CancellationToken, Task<bool?>> status, CancellationToken cancellationToken)
    {
        // Only absolute http or https URLs are opened; anything else throws before the browser
        // opens or polling starts.
        if (!Uri.TryCreate(paymentUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new InvalidOperationException("payment_url_invalid");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Hard fifteen-minute cap; because the source is linked, it also fires on the caller's
        // token.
        stop.CancelAfter(TimeSpan.FromMinutes(15));
        bool? outcome = null;
        ContentDialog? dialog = null;
        // Turns any failure other than cancellation into null, so one bad poll does not end the
        // wait; cancellation still stops the loop.
        async Task<bool?> Check(CancellationToken token)
        {
            try { return await status(token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return null; } // временный сбой: проверим ещё раз
        }
        var poll = Task.Run(async () =>
        {
            // Ends as soon as a check returns true or false; each round waits 3 seconds first, so
            // the earliest result comes about 3 seconds after the start.
            while (outcome is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), stop.Token);
                outcome = await Check(stop.Token);
            }
            // Hides the dialog if it is open, which makes ShowDialogAsync return and lets the UI
            // block finish.
            await context.OnUiAsync(() => { dialog?.Hide(); return Task.FromResult(true); });
        }, stop.Token);
        try
        {
            await context.OnUiAsync(async () =>
            {
                if (!await Launcher.LaunchUriAsync(uri)) throw new InvalidOperationException("payment_browser_unavailable");
                dialog = new ContentDialog
                {
                    XamlRoot = (context.Root ?? throw new InvalidOperationException("Window is unavailable")).XamlRoot,
                    Title = "Ожидаем подтверждение оплаты",
                    Content = ZenveVan.WinUI.Views.FluentControls.Stack(
                        new ProgressRing { IsActive = true, Width = 32, Height = 32 },
                        new TextBlock
                        {
                            Text = "Форма оплаты открыта в браузере. После оплаты вернитесь в приложение — статус проверяется на сервере.",
                            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                        }),
                    CloseButtonText = "Закрыть"
                };
                // When stop fires (timeout, caller cancellation, or finally), the dialog is
                // hidden; the registration is disposed when the block ends, so a later cancel does
                // not touch the dialog.
                using var timeout = stop.Token.Register(() => context.OnUiAsync(() => { dialog.Hide(); return Task.FromResult(true); }));
                // Skips the dialog if polling already ended while the browser was being launched.
                if (outcome is null) await context.ShowDialogAsync(dialog);
                return true;
            });
        }
        finally
        {
            // Cancels polling however the dialog closed, including on error, and awaits it so no
            // poll runs after RunAsync returns; the canceled delay's exception is swallowed.
            stop.Cancel();
            try { await poll; } catch (OperationCanceledException) { }
        }
        // Окно закрыто сразу после оплаты: последняя проверка у сервера.
        outcome ??= await Check(cancellationToken);
        if (outcome is null)
            context.Notify("Оплата ещё не подтверждена сервером. Баланс обновится после подтверждения.", InfoBarSeverity.Informational);
        // Only an explicit true counts as paid; false and still-unknown both return false.
        return outcome == true;
    }
}

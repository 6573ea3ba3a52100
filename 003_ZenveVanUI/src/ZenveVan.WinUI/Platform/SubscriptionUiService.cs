using ZenveVan.Desktop.Services;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Оформление подписки: сервер создаёт платёж (POST /api/subscriptions/purchase), оплата идёт в браузере,
/// а тариф считается оплаченным только когда платёж в статусе Succeeded и сервер показывает тариф активным.
/// </summary>
public sealed class SubscriptionUiService : ISubscriptionUiService
{
    private readonly ISubscriptionClient _client;
    private readonly IPaymentService _payments;
    private readonly ISubscriptionStateService _state;
    private readonly ILegalConsentService _legal;
    private readonly IDesktopDialogs _dialogs;
    private readonly IBallotUiService _ballots;
    private readonly WindowContext _context;

    public SubscriptionUiService(ISubscriptionClient client, IPaymentService payments, ISubscriptionStateService state, ILegalConsentService legal,
        IDesktopDialogs dialogs, IBallotUiService ballots, WindowContext context)
    {
        _client = client;
        _payments = payments;
        _state = state;
        _legal = legal;
        _dialogs = dialogs;
        _ballots = ballots;
        _context = context;
    }

    public async Task<bool> ShowPurchaseDialogAsync(string? preferredPlanId = null, CancellationToken cancellationToken = default)
    {
        // Plans are loaded at most once here. The check is repeated because the sync can still
        // leave the list empty.
        if (_state.Plans.Count == 0) await _state.SyncAfterLoginAsync(cancellationToken);
        if (_state.Plans.Count == 0)
        {
            _context.Notify("Тарифы сейчас недоступны. Повторите позже.", InfoBarSeverity.Warning);
            return false;
        }
        // The preferred plan goes first. OrderBy is stable, so the other plans keep their order; a
        // null or unknown id changes nothing.
        var plans = _state.Plans.OrderBy(plan => plan.PlanId == preferredPlanId ? 0 : 1).ToList();
        await _ballots.RefreshAsync(cancellationToken);
        // Only subscriptions are offered. Closing the dialog or picking no plan returns false.
        var selection = await _dialogs.SelectPurchaseAsync([], plans, null, _ballots.Balance, subscriptionsOnly: true);
        return selection?.Plan is { } chosen && await PurchasePlanAsync(chosen, cancellationToken);
    }

    public async Task<bool> PurchasePlanAsync(string planId, CancellationToken cancellationToken = default)
    {
        if (_state.Plans.Count == 0) await _state.SyncAfterLoginAsync(cancellationToken);
        // An unknown plan id throws instead of returning false.
        var plan = _state.Plans.FirstOrDefault(p => p.PlanId == planId)
            ?? throw new InvalidOperationException("subscription_plan_not_found");
        return await PurchasePlanAsync(plan, cancellationToken);
    }

    public async Task<bool> PurchasePlanAsync(SubscriptionPlanDto plan, CancellationToken cancellationToken = default)
    {
        // Nothing is sent to the server until consent is confirmed.
        if (!await EnsureLegalConsentBeforePaymentAsync(cancellationToken)) return false;
        // Each call sends a new 32-character hex identifier with the purchase.
        var purchase = await _client.PurchaseAsync(plan.PlanId, Guid.NewGuid().ToString("N"), cancellationToken);
        if (!purchase.Success)
        {
            _context.Notify("Не удалось оформить подписку. Повторите позже.", InfoBarSeverity.Error);
            return false;
        }
        // Tri-state check: true means this exact plan is active; null means keep waiting. It never
        // returns false, so a successful payment that the server has not yet reflected keeps the
        // wait going.
        async Task<bool?> IsActive(CancellationToken token)
        {
            await _state.RefreshAsync(token);
            return _state.Current is { IsActive: true } current && current.PlanId == plan.PlanId ? true : null;
        }
        // With no payment URL the plan is checked once, right away, and a null result counts as
        // not paid.
        var paid = string.IsNullOrWhiteSpace(purchase.PaymentUrl)
            ? await IsActive(cancellationToken) == true
            : await PaymentWait.RunAsync(_context, purchase.PaymentUrl, async token =>
                (await _payments.FindPaymentByInternalIdAsync(purchase.InternalPaymentId!, token)).Status switch
                {
                    PaymentStatus.Succeeded => await IsActive(token),
                    PaymentStatus.Canceled or PaymentStatus.Failed or PaymentStatus.Expired or PaymentStatus.Refunded => false,
                    _ => null
                }, cancellationToken);
        if (!paid) return false;
        _context.Notify($"Подписка «{plan.DisplayName}» активна.", InfoBarSeverity.Success);
        await _ballots.RefreshAsync(cancellationToken); // ежемесячный бонус баллами
        return true;
    }

    public Task<bool> EnsureLegalConsentBeforePaymentAsync(CancellationToken cancellationToken = default) =>
        EnsureConsentAsync(_legal, _dialogs, cancellationToken);

    /// <summary>Согласие с офертой и политикой ПДн перед любой оплатой (тот же порядок, что в BallotViewModel).</summary>
    internal static async Task<bool> EnsureConsentAsync(ILegalConsentService legal, IDesktopDialogs dialogs, CancellationToken cancellationToken)
    {
        // Document versions are refreshed before the check, so a newer document needs fresh
        // consent. If the user declines, nothing is recorded and payment stops.
        await legal.RefreshDocumentVersionsAsync(cancellationToken);
        if (await legal.IsCurrentConsentAcceptedAsync(cancellationToken)) return true;
        if (!await dialogs.ShowLegalAsync()) return false;
        await legal.RecordConsentAsync(cancellationToken);
        return true;
    }
}

/*
 * Turns the subscription state held by ISubscriptionStateService into bindable labels, flags and
 * collections for the subscription screen. ApplyState is the one place that copies the service's
 * Current, Usage and Transactions into properties, and it rebuilds the usage and transaction lists
 * as item view models. It runs at construction, after the refresh and upgrade commands, after a
 * successful cancel, and whenever the service raises StateChanged. The refresh, cancel and upgrade
 * commands hand their work to the services and are disabled while IsLoading is true. Cancel also
 * requires an active subscription that is not already set to end.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels;

/// <summary>
/// One usage row: a counter with an optional limit. A limit of zero or less gives no progress
/// percentage and leaves the limit out of the label.
/// </summary>
public sealed class SubscriptionUsageItemViewModel
{
    public SubscriptionUsageItemViewModel(SubscriptionUsageItemDto item)
    {
        FeatureKey = item.FeatureKey;
        DisplayName = item.DisplayName;
        Used = item.Used;
        Limit = item.Limit;
    }

    public string FeatureKey { get; }
    public string DisplayName { get; }
    public int Used { get; }
    public int Limit { get; }

    /// <summary>
    /// Percentage of the limit, capped at 100. For Used 7 and Limit 20 it is 35; for Used 25 it
    /// would be 125, so it becomes 100.
    /// </summary>
    public double ProgressPercent => Limit <= 0 ? 0 : Math.Min(100, Used * 100.0 / Limit);

    /// <summary>
    /// With Limit 20 and Used 25 the label reads "25 / 20", because only the percentage is capped.
    /// </summary>
    public string UsageLabel => Limit <= 0 ? $"{Used}" : $"{Used} / {Limit}";
}

public sealed class SubscriptionTransactionItemViewModel
{
    public SubscriptionTransactionItemViewModel(SubscriptionTransactionDto dto)
    {
        Id = dto.Id;
        TypeLabel = FormatType(dto.Type);
        PlanLabel = dto.PlanId;
        // A missing amount shows a dash; otherwise the amount is printed without decimal places
        // and followed by the rouble sign.
        AmountLabel = dto.AmountRub is null ? "—" : $"{dto.AmountRub:0} ₽";
        Details = dto.Details;
        // The stored time is converted to local time and printed with the current culture's short
        // date and time pattern.
        CreatedAtLabel = dto.CreatedAt.ToLocalTime()
            .ToString("g", CultureInfo.CurrentCulture);
        BallotsGranted = dto.BallotsGranted;
    }

    public long Id { get; }
    public string TypeLabel { get; }
    public string PlanLabel { get; }
    public string AmountLabel { get; }
    public string? Details { get; }
    public string CreatedAtLabel { get; }
    public int BallotsGranted { get; }

    /// <summary>
    /// Known transaction type codes map to Russian labels; any other code is shown as received.
    /// </summary>
    private static string FormatType(string type) => type switch
    {
        "Started" => "Подключение",
        "Renewed" => "Продление",
        "Cancelled" => "Отмена",
        "Expired" => "Истечение",
        "PlanChanged" => "Смена тарифа",
        "BonusBallotsCredited" => "Бонусные баллы",
        "RenewalFailed" => "Ошибка продления",
        _ => type,
    };
}

public sealed class SubscriptionViewModel : ViewModelBase
{
    private readonly ISubscriptionStateService _state;
    private readonly ISubscriptionUiService _subscriptionUi;
    private readonly IMessageBoxService _messageBox;
    private bool _isLoading;
    private bool _hasActiveSubscription;
    private bool _cancelAtPeriodEnd;
    private bool _subscriptionsEnabled;
    private string _planLabel = "Free";
    private string _badgeLabel = "Free";
    private string _statusLabel = "Нет активной подписки";
    private string _periodEndLabel = "—";
    private string _nextBillingLabel = "—";

    public SubscriptionViewModel(
        ISubscriptionStateService state,
        ISubscriptionUiService subscriptionUi,
        IMessageBoxService messageBox)
    {
        _state = state;
        _subscriptionUi = subscriptionUi;
        _messageBox = messageBox;
        // The handler is queued to the UI thread, so ApplyState updates the bound collections
        // there, whichever thread raises the event.
        _state.StateChanged += (_, _) => UiThread.BeginInvoke(ApplyState);

        UsageItems = [];
        Transactions = [];
        // The commands must exist before the ApplyState call below, because ApplyState sets
        // IsLoading and that setter raises CanExecuteChanged on all three.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading);
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => !IsLoading && CanCancel);
        UpgradeCommand = new AsyncRelayCommand(UpgradeAsync, () => !IsLoading);

        // Shows the state the service already holds, without waiting for a refresh.
        ApplyState();
    }

    public ObservableCollection<SubscriptionUsageItemViewModel> UsageItems { get; }
    public ObservableCollection<SubscriptionTransactionItemViewModel> Transactions { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the commands are
            // re-evaluated only on a real change.
            if (!SetProperty(ref _isLoading, value)) return;
            RefreshCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            UpgradeCommand.RaiseCanExecuteChanged();
        }
    }

    public bool SubscriptionsEnabled
    {
        get => _subscriptionsEnabled;
        private set => SetProperty(ref _subscriptionsEnabled, value);
    }

    public bool HasActiveSubscription
    {
        get => _hasActiveSubscription;
        private set => SetProperty(ref _hasActiveSubscription, value);
    }

    public bool CancelAtPeriodEnd
    {
        get => _cancelAtPeriodEnd;
        private set => SetProperty(ref _cancelAtPeriodEnd, value);
    }

    /// <summary>
    /// This is computed, so ApplyState raises its change by hand. A subscription already set to end
    /// at period end cannot be cancelled again.
    /// </summary>
    public bool CanCancel => HasActiveSubscription && !CancelAtPeriodEnd;

    public bool ShowSubscriptionSection => SubscriptionsEnabled;

    public string PlanLabel
    {
        get => _planLabel;
        private set => SetProperty(ref _planLabel, value);
    }

    public string BadgeLabel
    {
        get => _badgeLabel;
        private set => SetProperty(ref _badgeLabel, value);
    }

    public string StatusLabel
    {
        get => _statusLabel;
        private set => SetProperty(ref _statusLabel, value);
    }

    public string PeriodEndLabel
    {
        get => _periodEndLabel;
        private set => SetProperty(ref _periodEndLabel, value);
    }

    public string NextBillingLabel
    {
        get => _nextBillingLabel;
        private set => SetProperty(ref _nextBillingLabel, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }
    public AsyncRelayCommand UpgradeCommand { get; }

    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            await _state.RefreshAsync().ConfigureAwait(true);
            // ApplyState copies the service's IsLoading, but the finally block below still forces
            // it to false afterwards, even when the refresh throws.
            ApplyState();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CancelAsync()
    {
        // Nothing happens unless the user confirms the dialog.
        if (!await _messageBox.ShowConfirmationAsync(
                "Отменить подписку? Доступ сохранится до конца оплаченного периода.",
                "Подписка").ConfigureAwait(true))
            return;

        IsLoading = true;
        try
        {
            var cancelled = await _state.CancelAsync().ConfigureAwait(true);
            // State is reapplied only when the service reports that the cancellation succeeded.
            if (cancelled) ApplyState();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task UpgradeAsync()
    {
        await _subscriptionUi.ShowPurchaseDialogAsync(preferredPlanId: null)
            .ConfigureAwait(true);
        // Reapplied once the dialog task completes, without setting IsLoading.
        ApplyState();
    }

    private void ApplyState()
    {
        IsLoading = _state.IsLoading;
        SubscriptionsEnabled = _state.Current.SubscriptionsEnabled;
        HasActiveSubscription = _state.Current.IsActive;
        CancelAtPeriodEnd = _state.Current.CancelAtPeriodEnd;
        // A blank display name or badge falls back to Free.
        PlanLabel = string.IsNullOrWhiteSpace(_state.Current.DisplayName)
            ? "Free"
            : _state.Current.DisplayName!;
        BadgeLabel = string.IsNullOrWhiteSpace(_state.Current.BadgeLabel)
            ? "Free"
            : _state.Current.BadgeLabel!;
        StatusLabel = BuildStatusLabel(_state.Current);
        PeriodEndLabel = FormatDate(_state.Current.CurrentPeriodEnd);
        // A subscription set to end at period end has no next charge, so fixed text replaces the
        // date.
        NextBillingLabel = _state.Current.CancelAtPeriodEnd
            ? "Не запланировано"
            : FormatDate(_state.Current.NextBillingAt);

        // Both lists are cleared and rebuilt on every call rather than merged, and a null Usage
        // gives an empty list.
        UsageItems.Clear();
        foreach (var item in _state.Usage?.Items ?? [])
            UsageItems.Add(new SubscriptionUsageItemViewModel(item));

        Transactions.Clear();
        foreach (var item in _state.Transactions)
            Transactions.Add(new SubscriptionTransactionItemViewModel(item));

        // CanCancel and ShowSubscriptionSection have no setters, so their changes are raised here.
        // CancelCommand is refreshed too, because it depends on CanCancel.
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(ShowSubscriptionSection));
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The checks run in priority order: disabled subscriptions come first, then no active
    /// subscription, then a pending cancellation. An active subscription with CancelAtPeriodEnd set
    /// therefore gets the cancelled label.
    /// </summary>
    private static string BuildStatusLabel(CurrentSubscriptionDto current)
    {
        if (!current.SubscriptionsEnabled)
            return "Подписки отключены";
        if (!current.IsActive)
            return "Нет активной подписки";
        if (current.CancelAtPeriodEnd)
            return "Отменена — доступ до конца периода";
        return "Активна";
    }

    /// <summary>
    /// Null gives a dash; otherwise the value becomes the local date with the full month name in
    /// the current culture.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        if (value is null) return "—";
        return value.Value.ToLocalTime()
            .ToString("dd MMMM yyyy", CultureInfo.CurrentCulture);
    }
}

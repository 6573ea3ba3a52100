/*
 * Turns one feature's access state into bindable flags and labels for the assistant screen: an
 * included badge, a paywall, or a limit-exhausted panel. The constructor subscribes to
 * AccessChanged and starts a refresh, and every later change re-reads the cached state through
 * Refresh. ApplyState is the only place that sets the properties, and it raises change
 * notifications for all of them. Dispose detaches the event handler.
 */
using System.Globalization;
using System.Windows.Input;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels.Assistant;

/// <summary>
/// Экран ассистента: бейдж, paywall или панель лимита.
/// </summary>
public sealed class SubscriptionGatePresenter : ViewModelBase, IDisposable
{
    private readonly string _featureKey;
    private readonly IAssistantSubscriptionUiAccess _access;
    private readonly ISubscriptionUiService _subscriptionUi;
    private bool _disposed;

    public SubscriptionGatePresenter(
        string featureKey,
        IAssistantSubscriptionUiAccess access,
        ISubscriptionUiService subscriptionUi)
    {
        _featureKey = featureKey;
        _access = access;
        _subscriptionUi = subscriptionUi;
        _access.AccessChanged += OnAccessChanged;
        SubscribeCommand = new AsyncRelayCommand(SubscribeAsync);
        // The refresh is started without being awaited, so the defaults stay visible until it
        // finishes, and its exceptions are not observed here.
        _ = RefreshAsync();
    }

    public string BadgeLabel { get; private set; } = string.Empty;

    public string StatusLine { get; private set; } = string.Empty;

    public string UsageLine { get; private set; } = string.Empty;

    public string RenewDateLabel { get; private set; } = string.Empty;

    public string LimitRenewalSummary { get; private set; } = string.Empty;

    public bool ShowSubscriptionPanel { get; private set; }

    public bool ShowRunButton { get; private set; } = true;

    public bool ShowPaywall { get; private set; }

    public bool ShowLimitExhausted { get; private set; }

    public bool ShowIncludedBadge { get; private set; }

    public bool IsLegacyMode { get; private set; }

    public string SubscribeButtonLabel { get; private set; } = "Оформить подписку";

    public bool ShowSubscribeButton { get; private set; }

    public ICommand SubscribeCommand { get; }

    public bool ShowPremiumBadge => ShowIncludedBadge;

    public string PremiumBadgeLabel => BadgeLabel;

    /// <summary>
    /// Legacy billing always allows running; otherwise both the last applied flags and the current
    /// cached state must allow it.
    /// </summary>
    public bool CanRun() => IsLegacyMode || (ShowRunButton && _access.GetFeatureState(_featureKey).CanRun);

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context before ApplyState updates bound
    /// properties. The refresh also raises AccessChanged, so the state is applied a second time
    /// through Refresh.
    /// </summary>
    public async Task RefreshAsync()
    {
        await _access.RefreshFeatureAsync(_featureKey).ConfigureAwait(true);
        ApplyState(_access.GetFeatureState(_featureKey));
    }

    public void Refresh()
    {
        ApplyState(_access.GetFeatureState(_featureKey));
    }

    private void OnAccessChanged(object? sender, EventArgs e)
    {
        UiThread.BeginInvoke(Refresh);
    }

    /// <summary>
    /// The property setters are private and raise nothing, so this method sends a notification for
    /// each property after it has set all of them.
    /// </summary>
    private void ApplyState(AssistantSubscriptionUiState state)
    {
        IsLegacyMode = state.Mode == AssistantSubscriptionUiMode.LegacyBilling;
        ShowPaywall = state.ShowPaywall;
        ShowLimitExhausted = state.ShowLimitExhausted;
        ShowIncludedBadge = state.ShowIncludedBadge;
        BadgeLabel = state.BadgeLabel;
        StatusLine = state.StatusLine;
        UsageLine = state.UsageLine;
        // Null gives an empty label; otherwise the date is converted to local time and formatted
        // as a short date in the current culture.
        RenewDateLabel = state.RenewDate is { } renewDate
            ? renewDate.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
            : string.Empty;
        LimitRenewalSummary = string.IsNullOrWhiteSpace(RenewDateLabel)
            ? "Следующее обновление:"
            : $"Следующее обновление: {RenewDateLabel}";

        // The subscribe button and the run button are never shown together; for example, a
        // limit-exhausted state shows the button and hides Run even when CanRun is true.
        ShowSubscribeButton = ShowPaywall || ShowLimitExhausted;
        ShowRunButton = !ShowSubscribeButton && state.CanRun;
        SubscribeButtonLabel = state.SubscribeButtonLabel;
        // Legacy mode hides the whole panel, even if flags are set.
        ShowSubscriptionPanel = !IsLegacyMode && (ShowPaywall || ShowLimitExhausted || ShowIncludedBadge);

        OnPropertyChanged(nameof(ShowPremiumBadge));
        OnPropertyChanged(nameof(PremiumBadgeLabel));
        OnPropertyChanged(nameof(ShowSubscriptionPanel));
        OnPropertyChanged(nameof(ShowPaywall));
        OnPropertyChanged(nameof(ShowLimitExhausted));
        OnPropertyChanged(nameof(ShowIncludedBadge));
        OnPropertyChanged(nameof(IsLegacyMode));
        OnPropertyChanged(nameof(BadgeLabel));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(UsageLine));
        OnPropertyChanged(nameof(RenewDateLabel));
        OnPropertyChanged(nameof(LimitRenewalSummary));
        OnPropertyChanged(nameof(ShowSubscribeButton));
        OnPropertyChanged(nameof(ShowRunButton));
        OnPropertyChanged(nameof(SubscribeButtonLabel));
    }

    private async Task SubscribeAsync()
    {
        // Refreshes after the dialog closes so that a purchase made there shows up at once.
        await _subscriptionUi.ShowPurchaseDialogAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Repeated calls do nothing; unsubscribing stops the access service from holding and calling
    /// this presenter.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _access.AccessChanged -= OnAccessChanged;
    }
}

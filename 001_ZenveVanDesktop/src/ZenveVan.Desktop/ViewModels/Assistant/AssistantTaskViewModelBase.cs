/*
 * Base class for assistant task screens. It holds the shared notification, analytics and error
 * services and the client and feature keys, and builds a SubscriptionGatePresenter for the feature
 * key. Whenever the estimating or running flag changes, or the gate's ShowRunButton changes, it
 * calls the subclass's RaiseTaskCommandStates so that command availability stays current. Dispose
 * passes through to the gate.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public abstract class AssistantTaskViewModelBase : ViewModelBase, IDisposable
{
    private bool _isEstimating;
    private bool _isTaskRunning;

    /// <summary>
    /// Subclasses re-query CanExecute of their own commands here. It can run from the flag setters
    /// and from gate events.
    /// </summary>
    protected abstract void RaiseTaskCommandStates();

    protected AssistantTaskViewModelBase(
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        string clientId,
        string featureKey,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        Notifications = notifications;
        Analytics = analytics;
        ErrorHandler = errorHandler;
        ClientId = clientId;
        FeatureKey = featureKey;
        Subscription = new SubscriptionGatePresenter(featureKey, subscriptionAccess, subscriptionUi);
        // Ответ сервера о доступе меняет доступность команд запуска.
        Subscription.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SubscriptionGatePresenter.ShowRunButton)) RaiseTaskCommandStates(); };
    }

    protected IUserNotificationService Notifications { get; }

    protected IProductAnalyticsTracker Analytics { get; }

    protected IErrorHandler ErrorHandler { get; }

    protected string ClientId { get; }

    protected string FeatureKey { get; }

    public SubscriptionGatePresenter Subscription { get; }

    /// <summary>
    /// Returns the gate's CanRun verdict, to be checked before a run starts.
    /// </summary>
    protected bool EnsureSubscriptionAccessBeforeRun() => Subscription.CanRun();

    protected Task RefreshSubscriptionAccessAsync() => Subscription.RefreshAsync();

    public bool IsEstimating
    {
        get => _isEstimating;
        protected set
        {
            if (SetProperty(ref _isEstimating, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool IsTaskRunning
    {
        get => _isTaskRunning;
        protected set
        {
            if (SetProperty(ref _isTaskRunning, value))
            {
                // The hook runs before command states are refreshed, so an override can update
                // state that CanExecute reads.
                OnTaskRunningChanged();
                RaiseTaskCommandStates();
            }
        }
    }

    protected virtual void OnTaskRunningChanged()
    {
    }

    protected async Task HandleTaskErrorAsync(Exception ex, string userMessage)
    {
        await ErrorHandler.HandleAsync(ex, userMessage).ConfigureAwait(true);
    }

    public void Dispose() => Subscription.Dispose();
}

/*
 * Builds a presentation screen from two helpers: a composer that does the work with the assistant,
 * history, attachments, dialogs and notifications, and a subscription gate for the "Presentation"
 * feature.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class PresentationWizardViewModel : ViewModelBase, IDisposable
{
    public PresentationWizardViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IHistoryReadRepository history,
        ZENVEVAN.Core.Interfaces.IBallotBalanceRefreshSignal balanceRefresh,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        // The composer gets every service except the two subscription ones, which go only to the
        // gate.
        Composer = new PresentationComposer(assistant, history, documentAttach, dialogs, notifications, balanceRefresh);
        Subscription = new SubscriptionGatePresenter("Presentation", subscriptionAccess, subscriptionUi);
    }

    public PresentationComposer Composer { get; }

    public SubscriptionGatePresenter Subscription { get; }

    /// <summary>
    /// Both helpers are owned here, so both are released together.
    /// </summary>
    public void Dispose()
    {
        Composer.Dispose();
        Subscription.Dispose();
    }
}

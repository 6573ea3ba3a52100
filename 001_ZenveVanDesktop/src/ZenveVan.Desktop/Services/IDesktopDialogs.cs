using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Desktop.Services;

public interface IDesktopDialogs
{
    /// <summary>
    /// Shows the unified purchase + plan dialog; <c>BalanceUsageSummary</c> drives the usage block.
    /// When <paramref name="subscriptionsOnly"/> is true, only the plans list is shown.
    /// </summary>
    Task<PurchaseSelection> SelectPurchaseAsync(
        IEnumerable<BallotPurchasePackage> packages,
        IEnumerable<SubscriptionPlanDto> plans,
        BalanceUsageSummary usage,
        int balance,
        bool subscriptionsOnly = false);

    Task<bool> ShowLegalAsync();
    Task ShowGenerationStatusAsync(GenerationCompletionStatus status);
}

/*
 * Enumerates the four results a payment purchase can report: succeeded, pending, cancelled or
 * failed.
 */
namespace ZENVEVAN.Core.DTO;

public enum PaymentPurchaseOutcome
{
    Succeeded,
    Pending,
    Cancelled,
    Failed
}

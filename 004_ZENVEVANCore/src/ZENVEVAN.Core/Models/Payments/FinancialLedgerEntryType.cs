/*
 * Lists ledger entry kinds: payments, adjustments and refunds, plus the reserve, settlement and
 * release steps.
 */
namespace ZENVEVAN.Core.Models.Payments;

public enum FinancialLedgerEntryType
{
    PaymentCredit = 0,
    ManualAdjustment = 1,
    Refund = 2,
    Reserve = 3,
    Settlement = 4,
    Release = 5,
    SubscriptionBonusCredit = 6,
}

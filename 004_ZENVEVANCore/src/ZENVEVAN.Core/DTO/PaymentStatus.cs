/*
 * Members number from zero in order, so inserting one renumbers every member after it.
 */
namespace ZENVEVAN.Core.DTO;

/// <summary>Статус платежа на клиенте.</summary>
public enum PaymentStatus
{
    Pending,
    Succeeded,
    Canceled,
    Failed,
    Expired,
    Refunded,
    Processing,
    VerificationAmbiguous,
    NeedsManualReview
}

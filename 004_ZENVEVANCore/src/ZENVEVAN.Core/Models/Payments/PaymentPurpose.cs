/*
 * Lists what a payment is for: ballots, a first subscription payment or a renewal.
 */
namespace ZENVEVAN.Core.Models.Payments;

public enum PaymentPurpose
{
    BallotPurchase = 0,
    SubscriptionInitial = 1,
    SubscriptionRenewal = 2,
}

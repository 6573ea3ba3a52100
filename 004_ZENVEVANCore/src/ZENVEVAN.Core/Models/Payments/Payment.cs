using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Models.Payments;

public class Payment
{
    public Guid Id { get; set; }
    public string YooKassaPaymentId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Ballots to grant on successful payment.
    /// </summary>
    public int Ballots { get; set; }
    /// <summary>
    /// Why this payment exists.
    /// </summary>
    public PaymentPurpose Purpose { get; set; }
    /// <summary>
    /// For subscription payments: the plan this payment activates or renews.
    /// </summary>
    public string? SubscriptionPlanId { get; set; }
    public decimal AmountRub { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public string PaymentUrl { get; set; } = string.Empty;
    public PaymentStatus Status { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? PaidAt { get; set; }
    /// <summary>
    /// Kept separate from PaidAt, so a payment that is paid but not yet credited with ballots can
    /// be told apart.
    /// </summary>
    public DateTime? CreditedAt { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public DateTime? NextCheckAt { get; set; }
    public int CheckAttempts { get; set; }
    public string? FailureReason { get; set; }
    /// <summary>
    /// Defaults to UTC now at construction. The other timestamps stay null until code sets them.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

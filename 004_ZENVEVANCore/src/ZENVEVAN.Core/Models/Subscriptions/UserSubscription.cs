namespace ZENVEVAN.Core.Models.Subscriptions;

public class UserSubscription
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string PlanId { get; set; } = "student";
    public SubscriptionStatus Status { get; set; }
    public DateTime CurrentPeriodStart { get; set; }
    public DateTime CurrentPeriodEnd { get; set; }
    /// <summary>
    /// CancelAtPeriodEnd, CancelledAt and ExpiredAt are independent fields, and nothing here keeps
    /// them in step.
    /// </summary>
    public bool CancelAtPeriodEnd { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime? ExpiredAt { get; set; }
    public string? YooKassaPaymentMethodId { get; set; }
    public Guid? LastPaymentId { get; set; }
    public DateTime? NextBillingAt { get; set; }
    /// <summary>
    /// JSON snapshot of the purchased plan's terms (SubscriptionPeriodPolicy).
    /// </summary>
    public string? PeriodPolicyJson { get; set; }
    /// <summary>
    /// UTC timestamp of the last ballot grant from the plan limit.
    /// </summary>
    public DateTime? LastBallotGrantAt { get; set; }
    /// <summary>
    /// Timestamp when the subscription cycle was frozen.
    /// </summary>
    public DateTime? FrozenAt { get; set; }
    /// <summary>
    /// Both default to UTC now at construction. UpdatedAt is a plain auto-property, so it does not
    /// change when other fields change.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

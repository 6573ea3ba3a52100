/*
 * Tracks one outgoing email and the provider events reported for it. EmailDelivery keeps the
 * current Status alongside a separate nullable timestamp for each outcome. It stores the recipient
 * only as a domain and a masked string, and owns the list of EmailDeliveryEvent entries. Each
 * event points back through EmailDeliveryId and its EmailDelivery navigation, or, when it has no
 * delivery, keeps the provider's message id in OrphanProviderMessageId.
 */
namespace ZENVEVAN.Core.Models;

public sealed class EmailDelivery
{
    public EmailDelivery() { }

    public string Provider { get; set; } = "Resend";
    public string? ProviderMessageId { get; set; }
    public Guid Id { get; set; }
    public EmailDeliveryPurpose Purpose { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string RecipientDomain { get; set; } = string.Empty;
    public string RecipientMasked { get; set; } = string.Empty;
    public Guid? VerificationChallengeId { get; set; }
    public EmailDeliveryState Status { get; set; }
    public DateTime RequestedAtUtc { get; set; }
    public DateTime? AcceptedAtUtc { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public DateTime? DeliveredAtUtc { get; set; }
    public DateTime? DelayedAtUtc { get; set; }
    public DateTime? FailedAtUtc { get; set; }
    public DateTime? BouncedAtUtc { get; set; }
    public DateTime? SuppressedAtUtc { get; set; }
    public DateTime? ComplainedAtUtc { get; set; }
    public string? FailureCode { get; set; }
    public string? FailureReason { get; set; }
    public DateTime LastEventAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list so events can be added without a null check.
    /// </summary>
    public ICollection<EmailDeliveryEvent> Events { get; set; } = new List<EmailDeliveryEvent>();
}

public sealed class EmailDeliveryEvent
{
    public string ProviderEventId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable so an event can exist without a delivery row; OrphanProviderMessageId then names
    /// the provider message it refers to.
    /// </summary>
    public Guid? EmailDeliveryId { get; set; }
    public EmailDelivery? EmailDelivery { get; set; }
    public string? OrphanProviderMessageId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public string? FailureCode { get; set; }
    public string? FailureReason { get; set; }
    public string? MetadataJson { get; set; }
}

/*
 * Mutable record of one AI call attempt inside a subscription period. It holds the reserved
 * amount, cost envelope, actual cost and token counts, along with timestamps. Defaults mark a new
 * attempt as Reserved, with an Unknown cost origin.
 */
namespace ZENVEVAN.Core.Models.Subscriptions;

public sealed class SubscriptionAiAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public Guid OperationId { get; set; }
    public int AttemptNumber { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public string CallKeyHash { get; set; } = string.Empty;
    public string RequestHash { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Provider { get; set; } = "AiTunnel";
    public decimal ReservedRub { get; set; }
    public decimal CostEnvelopeRub { get; set; }
    /// <summary>
    /// Status and CostOrigin are plain strings, so nothing here limits which values they take.
    /// </summary>
    public string Status { get; set; } = "Reserved";
    /// <summary>
    /// CostRub, the token counts and CompletedAt stay null until other code fills them.
    /// </summary>
    public decimal? CostRub { get; set; }
    public string CostOrigin { get; set; } = "Unknown";
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public string? ErrorCategory { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}

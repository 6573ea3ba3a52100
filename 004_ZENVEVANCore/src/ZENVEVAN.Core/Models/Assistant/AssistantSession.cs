namespace ZENVEVAN.Core.Models.Assistant;

/// <summary>
/// Session-granularity record. Holds the structured answers (<see cref="InputJson"/>)
/// and the output (<see cref="OutputJson"/>).
/// </summary>
public sealed class AssistantSession
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public AssistantTaskType TaskType { get; set; }
    public AssistantSessionStatus Status { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty JSON object rather than an empty string, so a fresh session's input still
    /// parses as JSON.
    /// </summary>
    public string InputJson { get; set; } = "{}";
    public string? OutputJson { get; set; }
    public int EstimatedBallots { get; set; }
    /// <summary>
    /// Nullable, unlike EstimatedBallots, so "no actual figure recorded" is distinguishable from
    /// zero.
    /// </summary>
    public int? ActualBallots { get; set; }
    public Guid? ReserveId { get; set; }
    /// <summary>
    /// The session this one continues from.
    /// </summary>
    public Guid? RelatedSessionId { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

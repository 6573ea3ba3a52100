namespace ZENVEVAN.Core.Models.Moderation;

public class WorkTypeSuggestion
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Structure { get; set; } = string.Empty;

    /// <summary>
    /// A new suggestion starts Pending, with CreatedAt at UTC now.
    /// </summary>
    public SuggestionStatus Status { get; set; } = SuggestionStatus.Pending;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ReviewedAt { get; set; }

    public string? ReviewerComment { get; set; }

    public string? ClientVersion { get; set; }

    public string? UserFingerprint { get; set; }

    /// <summary>
    /// User id of the sender.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Moderator comment.
    /// </summary>
    public string? ModerationComment { get; set; }

    /// <summary>
    /// Id of the work type created when the suggestion was accepted.
    /// </summary>
    public long? ApprovedWorkTypeId { get; set; }
}

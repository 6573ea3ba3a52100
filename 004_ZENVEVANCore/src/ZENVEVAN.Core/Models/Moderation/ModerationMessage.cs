/*
 * Stores one user-submitted moderation message with its type, read status and an optional
 * moderator reply.
 */
namespace ZENVEVAN.Core.Models.Moderation;

public class ModerationMessage
{
    public long Id { get; set; }

    public ModerationMessageType Type { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the current UTC time when the object is built.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public string? UserFingerprint { get; set; }

    public string? AppVersion { get; set; }

    public string? UserId { get; set; }

    /// <summary>
    /// New messages start as Unread.
    /// </summary>
    public ModerationMessageStatus Status { get; set; } = ModerationMessageStatus.Unread;

    public string? ModeratorReply { get; set; }

    public DateTime? RepliedAt { get; set; }
}

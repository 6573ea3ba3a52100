/*
 * Lists moderation message states; Unread is another name for New (0).
 */
namespace ZENVEVAN.Core.Models.Moderation;

public enum ModerationMessageStatus
{
    New = 0,
    Resolved = 1,
    Archived = 2,
    Deferred = 3,
    Unread = New,
}

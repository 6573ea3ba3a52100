/*
 * Lists review outcomes for a suggestion, starting from Pending at 0.
 */
namespace ZENVEVAN.Core.Models.Moderation;

public enum SuggestionStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Duplicate = 3,
    Merged = 4,
    Expired = 5,
}

/*
 * Holds one feedback entry's title, body, status, optional reply and sort date; HasReply is true
 * only when the reply has visible text.
 */
namespace ZenveVan.Desktop.ViewModels;

public sealed class FeedbackHistoryItem
{
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string? Reply { get; init; }
    public DateTime SortDate { get; init; }

    public bool HasReply => !string.IsNullOrWhiteSpace(Reply);
}

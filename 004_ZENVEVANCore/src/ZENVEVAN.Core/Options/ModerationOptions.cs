/*
 * Moderation settings: an API key, retention periods in days and a similarity threshold of 85 by
 * default, none of them range-checked here.
 */
namespace ZENVEVAN.Core.Options;

public class ModerationOptions
{
    public const string SectionName = "Moderation";

    public string ApiKey { get; set; } = string.Empty;

    public int PendingExpireDays { get; set; } = 14;

    public int RejectedRetentionDays { get; set; } = 14;

    public int ArchivedMessageRetentionDays { get; set; } = 30;

    public int SimilarityThreshold { get; set; } = 85;
}

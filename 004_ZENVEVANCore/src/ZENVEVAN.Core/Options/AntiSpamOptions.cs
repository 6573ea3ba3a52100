/*
 * Anti-spam limits bound from the "AntiSpam" section; there are no range checks here, so zero or
 * negative values pass through unchanged.
 */
namespace ZENVEVAN.Core.Options;

public class AntiSpamOptions
{
    public const string SectionName = "AntiSpam";

    public int MaxSuggestionsPerHour { get; set; } = 10;

    public int MaxMessagesPerHour { get; set; } = 5;

    public int CooldownSeconds { get; set; } = 30;

    public int BlockDurationMinutes { get; set; } = 60;

    public int DuplicateWindowMinutes { get; set; } = 60;
}

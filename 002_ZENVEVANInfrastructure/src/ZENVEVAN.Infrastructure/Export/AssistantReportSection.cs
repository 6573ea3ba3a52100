/*
 * Holds one report section's heading, optional paragraph text and bullet items.
 */
namespace ZENVEVAN.Infrastructure.Export;

public sealed class AssistantReportSection
{
    public string Heading { get; init; } = string.Empty;

    public string? Paragraph { get; init; }

    public IReadOnlyList<string> Bullets { get; init; }
}

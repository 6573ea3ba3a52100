/*
 * Recognizes the content lines that the Word exporter treats specially: the contents heading,
 * contents entry lines, and explicit page-break markers.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Infrastructure.Export;

internal static partial class DocxContentLineClassifier
{
    public static bool IsTableOfContentsHeading(string line)
    {
        var trimmed = line.Trim();
        return trimmed.Equals("Содержание", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("СОДЕРЖАНИЕ", StringComparison.Ordinal);
    }

    public static bool IsTocEntryLine(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
            return false;

        // Any run of three or more dots counts as a dot leader, wherever it occurs in the line.
        if (TocLeaderRegex().IsMatch(trimmed))
            return true;

        // Without dot leaders, an entry needs a leading number and a trailing page number; for
        // example, "2.1 Scope 15" matches both.
        if (TocNumberedEntryRegex().IsMatch(trimmed) && TocTrailingPageRegex().IsMatch(trimmed))
            return true;

        return false;
    }

    public static bool ContainsExplicitPageBreak(string line) =>
        line.Contains('\f', StringComparison.Ordinal)
        || line.Contains("<page break>", StringComparison.OrdinalIgnoreCase)
        || line.Contains("разрыв страницы", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"\.{3,}")]
    private static partial Regex TocLeaderRegex();

    [GeneratedRegex(@"^\d+(\.\d+)*\s+\S")]
    private static partial Regex TocNumberedEntryRegex();

    /// <summary>
    /// Matches a page number of 1 to 4 digits at the end of the line, preceded by two or more dots
    /// or by whitespace.
    /// </summary>
    [GeneratedRegex(@"(?:\.{2,}\s*|\s+)\d{1,4}\s*$")]
    private static partial Regex TocTrailingPageRegex();
}

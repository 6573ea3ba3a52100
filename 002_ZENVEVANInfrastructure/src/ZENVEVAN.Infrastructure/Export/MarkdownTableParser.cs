/*
 * Recognises Markdown pipe tables and turns each contiguous run of row lines into a block of
 * trimmed cell strings. Rows are gathered while lines look like table rows. Separator rows are
 * then dropped, and the row just above the first separator becomes the header. Every kept row is
 * fitted to the first kept row's width.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Parses GitHub-style Markdown pipe tables for document export.
/// Handles optional alignment separator rows (e.g. <c>| --- | :---: |</c>).
/// </summary>
internal static partial class MarkdownTableParser
{
    /// <summary>
    /// A separator cell is three or more dashes with an optional colon at either end, e.g. ---,
    /// :--- or :---:; -- fails.
    /// </summary>
    [GeneratedRegex("^:?-{3,}:?$", RegexOptions.CultureInvariant)]
    private static partial Regex SeparatorCellRegex();

    /// <summary>Tries to parse a contiguous block of pipe-table rows starting at <paramref name="startIndex"/>.</summary>
    /// <param name="lines">Document lines (no trailing newlines).</param>
    /// <param name="startIndex">Index of the first table row.</param>
    /// <param name="block">Parsed table when successful; otherwise <c>null</c>.</param>
    /// <param name="nextIndex">First line index after the table block when successful.</param>
    public static bool TryParseBlock(
        IReadOnlyList<string> lines,
        int startIndex,
        out MarkdownTableBlock? block,
        out int nextIndex)
    {
        block = null;
        // On failure block stays null and nextIndex stays at startIndex, so the caller's position
        // does not move.
        nextIndex = startIndex;

        if (startIndex < 0 || startIndex >= lines.Count)
            return false;

        if (!IsMarkdownTableRow(lines[startIndex]))
            return false;

        var rawRows = new List<IReadOnlyList<string>>();
        int currentIndex = startIndex;

        while (currentIndex < lines.Count)
        {
            string line = lines[currentIndex];
            if (string.IsNullOrWhiteSpace(line) || !IsMarkdownTableRow(line))
                break;

            rawRows.Add(ParseCells(line));
            currentIndex++;
        }

        // A lone row is never treated as a table.
        if (rawRows.Count < 2)
            return false;

        var rows = new List<IReadOnlyList<string>>();
        int headerRowIndex = -1;

        for (int i = 0; i < rawRows.Count; i++)
        {
            if (IsSeparatorRow(rawRows[i]))
            {
                // Example: A | B, then --- | ---, then 1 | 2 gives rows [A|B, 1|2] with header
                // index 0. A separator with no row above it, or any later separator, sets nothing.
                if (rows.Count > 0 && headerRowIndex < 0)
                    headerRowIndex = rows.Count - 1;
                continue;
            }

            rows.Add(NormalizeRowWidth(rawRows[i], rows));
        }

        // A header plus separator alone leaves one row and fails here.
        if (rows.Count < 2)
            return false;

        // Without a usable separator the first row is taken as the header.
        if (headerRowIndex < 0)
            headerRowIndex = 0;

        block = new MarkdownTableBlock
        {
            Rows = rows,
            HeaderRowIndex = headerRowIndex
        };
        nextIndex = currentIndex;
        return true;
    }

    public static bool IsMarkdownTableRow(string line)
    {
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || !trimmed.Contains('|'))
            return false;

        int pipeCount = trimmed.Count(static c => c == '|');
        // For example, a | b has one pipe and no leading pipe, so it is rejected; | a passes this
        // check but yields one cell below.
        if (pipeCount < 2 && !trimmed.StartsWith('|'))
            return false;

        IReadOnlyList<string> cells = ParseCells(trimmed);
        return cells.Count >= 2;
    }

    private static IReadOnlyList<string> ParseCells(string line)
    {
        string content = line.Trim();
        // Only one outer pipe is stripped on each side, so | a | b | gives [a, b] and | | | gives
        // two empty cells.
        if (content.StartsWith('|'))
            content = content[1..];
        if (content.EndsWith('|'))
            content = content[..^1];

        string[] rawCells = content.Split('|');
        var cells = new List<string>(rawCells.Length);

        foreach (string raw in rawCells)
        {
            string cell = raw.Trim();
            cells.Add(cell);
        }

        return cells;
    }

    private static bool IsSeparatorRow(IReadOnlyList<string> cells)
    {
        if (cells.Count == 0)
            return false;

        return cells.All(cell => SeparatorCellRegex().IsMatch(cell));
    }

    private static IReadOnlyList<string> NormalizeRowWidth(
        IReadOnlyList<string> row,
        IReadOnlyList<IReadOnlyList<string>> existingRows)
    {
        // The first kept row sets the width: with three header cells, | x | becomes [x, "", ""],
        // and a five-cell row loses its last two.
        if (existingRows.Count == 0)
            return row;

        int width = existingRows[0].Count;
        if (row.Count >= width)
            return row.Take(width).ToArray();

        var padded = row.ToList();
        while (padded.Count < width)
            padded.Add(string.Empty);

        return padded;
    }
}

internal sealed class MarkdownTableBlock
{
    public required IReadOnlyList<IReadOnlyList<string>> Rows { get; init; }
    /// <summary>
    /// The parser always stores a non-negative index here.
    /// </summary>
    public int HeaderRowIndex { get; init; } = -1;
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Services;

/// <summary>
/// Recognizes deliberate academic code listings: <c>```language</c> on its own
/// line, the listing, and <c>```</c> on its own line.
/// </summary>
public static partial class AcademicCodeListings
{
    /// <summary>
    /// Listing languages are matched case-insensitively, and the text after the opening backticks
    /// must equal one of these names exactly.
    /// </summary>
    private static readonly HashSet<string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        "c", "cpp", "c++", "cs", "csharp", "fsharp", "java", "kotlin", "swift",
        "rust", "go", "python", "py", "js", "javascript", "ts", "typescript",
        "ruby", "php", "r", "sql", "bash", "sh", "powershell", "pascal",
        "matlab", "html", "css", "xml", "yaml", "json"
    };

    /// <summary>Inline numeric indices in backticks: optional identifier,
    /// optional space/tab, brackets that are empty or hold only integers; or a
    /// lone backtick. Matched without backtracking.</summary>
    [GeneratedRegex(
        @"`(?:[\p{L}_][\p{L}\p{N}_]*[ \t]*)?\[[ \t]*(?:[+-]?\d+(?:[ \t]*,[ \t]*[+-]?\d+)*)?[ \t]*\]`|`",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex InlineNumberOrBacktick();

    /// <summary>
    /// Replaces each lone backtick with a space. Index spans such as `a[1, 2]` keep their backticks
    /// unchanged.
    /// </summary>
    public static string CleanInlineDelimiters(string text)
    {
        // A text with no backtick cannot match, so the same instance is returned.
        if (!text.Contains('`')) return text;
        return InlineNumberOrBacktick().Replace(
            text, match => match.Length == 1 ? " " : match.Value);
    }

    /// <summary>
    /// Removes the surrounding backticks from index spans and leaves lone backticks as they are,
    /// e.g. "`x[0]`" becomes "x[0]".
    /// </summary>
    public static string RenderInlineNumbers(string text)
    {
        if (!text.Contains('`')) return text;
        return InlineNumberOrBacktick().Replace(
            text, match => match.Length == 1 ? match.Value : match.Value[1..^1]);
    }

    /// <summary>Replaces opening brackets of inline index spans with
    /// parentheses.</summary>
    public static string MaskInlineIndices(string text)
    {
        if (!text.Contains('`')) return text;
        return InlineNumberOrBacktick().Replace(
            text, match => match.Length == 1 ? match.Value : match.Value.Replace('[', '('));
    }

    /// <summary>Finds complete fenced blocks with 0-based opening and closing
    /// line indices. The close is the next standalone fence, at least as long
    /// as the opener, after an opening fence with a known language.</summary>
    public static IEnumerable<Block> Find(IReadOnlyList<string> lines)
    {
        // start is -1 while no block is open. fenceLength is the backtick count of the open fence.
        int start = -1, fenceLength = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            var length = 0;
            while (length < trimmed.Length && trimmed[length] == '`') length++;
            // Lines that begin with fewer than three backticks neither open nor close a block.
            if (length < 3) continue;
            if (start >= 0)
            {
                // The closing fence must be only backticks and may be longer than the opener, e.g.
                // ```` closes ```. A fence with trailing text inside a block is treated as
                // content.
                if (length >= fenceLength && length == trimmed.Length)
                {
                    yield return new Block(start, i);
                    start = -1;
                }
            }
            else
            {
                // A bare fence or an unknown language does not open a block. A block left open at
                // the end yields nothing.
                var language = trimmed[length..].Trim();
                if (Languages.Contains(language))
                {
                    start = i;
                    fenceLength = length;
                }
            }
        }
    }

    public readonly record struct Block(int OpeningLine, int ClosingLine);
}

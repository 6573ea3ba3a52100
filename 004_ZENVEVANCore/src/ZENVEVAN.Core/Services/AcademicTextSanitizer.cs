/*
 * Strips Markdown markup and assistant-style chatter from model output so it can be used as plain
 * academic text. Clean normalises line breaks, unwraps bold and italic spans, drops heading marks,
 * turns star and plus bullets into dash bullets, blanks out any leftover asterisks and backticks,
 * and swaps a fixed set of sentence-opening connectives for plainer ones. It then trims each line,
 * keeps blank lines as paragraph breaks, drops lines that look like notes or offers to revise, and
 * cuts trailing blank lines.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Services;

/// <summary>
/// Убирает типичный для LLM вывод, который нельзя вставлять в студенческую работу.
/// </summary>
public static partial class AcademicTextSanitizer
{
    public static string Clean(string raw)
    {
        // Null, empty and whitespace-only input all give an empty string.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Windows line endings and form feeds become '\n', so the later split on '\n' yields one
        // entry per line.
        var text = raw.Replace("\r\n", "\n").Replace('\u000C', '\n').Trim();

        // Lazy and Singleline, so "**a**" becomes "a" even when the span crosses a line break.
        text = MarkdownBoldRegex().Replace(text, "$1");
        // The lookarounds skip asterisks next to another asterisk, so only single-star pairs are
        // unwrapped, e.g. "*a*" becomes "a".
        text = MarkdownItalicRegex().Replace(text, "$1");
        text = MarkdownHeadingRegex().Replace(text, string.Empty);
        // This must run before asterisks are blanked on the next line, or "* item" would lose its
        // bullet and become a space-indented line.
        text = MarkdownAltBulletRegex().Replace(text, "- ");
        // Unpaired asterisks become spaces rather than being removed, so the words on each side
        // stay apart.
        text = text.Replace('*', ' ');
        text = text.Replace('`', ' ');
        // Runs on the whole text before splitting, because the connective patterns rely on
        // Multiline '^' to find phrases at line starts.
        text = ReplaceOverusedAiConnectives(text);

        var lines = text.Split('\n');
        var kept = new List<string>(lines.Length);

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // Blank lines stay as empty entries to keep paragraph breaks, and runs of blank lines
            // are not collapsed.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                kept.Add(string.Empty);
                continue;
            }

            // Meta lines are dropped outright and leave no empty placeholder.
            if (IsMetaOrRevisionLine(trimmed))
            {
                continue;
            }

            kept.Add(trimmed);
        }

        // Joined with the platform newline; the final Trim also drops leading blank lines left
        // when the opening lines were removed.
        return string.Join(Environment.NewLine, TrimTrailingEmpty(kept)).Trim();
    }

    /// <summary>
    /// Applies each replacement in turn and keeps capitalisation: "Таким образом, вывод" becomes "В
    /// итоге вывод", because the trailing comma and space are consumed and replaced by one space.
    /// </summary>
    internal static string ReplaceOverusedAiConnectives(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var result = text;
        foreach (var (regex, replacement) in AiConnectiveReplacements)
        {
            result = regex.Replace(result, match =>
            {
                var phrase = match.Groups[1].Value;
                var value = char.IsUpper(phrase[0])
                    ? char.ToUpperInvariant(replacement[0]) + replacement[1..]
                    : replacement;
                return match.Length > phrase.Length ? value + " " : value;
            });
        }

        return result;
    }

    /// <summary>
    /// Expression-bodied, so new Regex objects are built on every access.
    /// </summary>
    private static IEnumerable<(Regex Regex, string Replacement)> AiConnectiveReplacements =>
    [
        (AiConnectiveRegex("более того"), "добавим"),
        (AiConnectiveRegex("кроме того"), "добавим"),
        (AiConnectiveRegex("следовательно"), "отсюда"),
        (AiConnectiveRegex("таким образом"), "в итоге"),
        (AiConnectiveRegex("на основании вышеизложенного"), "из сказанного"),
        (AiConnectiveRegex("в данном контексте"), "здесь"),
        (AiConnectiveRegex("в заключение можно сказать"), "в итоге")
    ];

    /// <summary>
    /// The lookbehind limits matches to the start of a line or to just after sentence-ending
    /// punctuation and whitespace, so occurrences mid-sentence are left alone.
    /// </summary>
    private static Regex AiConnectiveRegex(string phrase)
    {
        var escaped = Regex.Escape(phrase);
        // The trailing class can also consume a line break after the phrase, which then collapses
        // to a single space.
        return new Regex(
            $@"(?<=[\.!?…]\s+|^)({escaped})[,\s—-]*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Matches a leading label and colon, or any listed fragment anywhere in the line, so the whole
    /// line goes even if it also holds content.
    /// </summary>
    private static bool IsMetaOrRevisionLine(string line)
    {
        if (MetaLineRegex().IsMatch(line))
        {
            return true;
        }

        // Lowercasing first makes the ordinal checks case-insensitive, because every fragment is
        // already lowercase.
        var lower = line.ToLowerInvariant();
        return lower.Contains("если нужно", StringComparison.Ordinal)
               || lower.Contains("могу доработ", StringComparison.Ordinal)
               || lower.Contains("могу переработ", StringComparison.Ordinal)
               || lower.Contains("могу улучш", StringComparison.Ordinal)
               || lower.Contains("могу измен", StringComparison.Ordinal)
               || lower.Contains("могу дополн", StringComparison.Ordinal)
               || lower.Contains("могу расшир", StringComparison.Ordinal)
               || lower.Contains("могу уточн", StringComparison.Ordinal)
               || lower.Contains("дайте знать", StringComparison.Ordinal)
               || lower.Contains("сообщите, если", StringComparison.Ordinal)
               || lower.Contains("обращайтесь", StringComparison.Ordinal)
               || lower.Contains("переработаю", StringComparison.Ordinal)
               || lower.Contains("отредактирую", StringComparison.Ordinal)
               || lower.Contains("внесу правк", StringComparison.Ordinal)
               || lower.Contains("revise", StringComparison.Ordinal)
               || lower.Contains("let me know", StringComparison.Ordinal)
               || lower.Contains("i can help", StringComparison.Ordinal)
               || lower.Contains("as an ai", StringComparison.Ordinal)
               || lower.Contains("как языковая модель", StringComparison.Ordinal)
               || lower.Contains("как ии", StringComparison.Ordinal)
               || lower.Contains("вот вариант", StringComparison.Ordinal)
               || lower.Contains("ниже представлен", StringComparison.Ordinal)
               || lower.Contains("надеюсь, этот", StringComparison.Ordinal)
               || lower.Contains("надеюсь, данн", StringComparison.Ordinal)
               || lower.Contains("если требуется", StringComparison.Ordinal)
               || lower.Contains("при необходимости могу", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lazily yields everything up to the last non-blank entry; an all-blank list yields nothing.
    /// </summary>
    private static IEnumerable<string> TrimTrailingEmpty(List<string> lines)
    {
        var end = lines.Count;
        while (end > 0 && string.IsNullOrWhiteSpace(lines[end - 1]))
        {
            end--;
        }

        for (var i = 0; i < end; i++)
        {
            yield return lines[i];
        }
    }

    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.Singleline)]
    private static partial Regex MarkdownBoldRegex();

    [GeneratedRegex(@"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", RegexOptions.Singleline)]
    private static partial Regex MarkdownItalicRegex();

    [GeneratedRegex(@"^#{1,6}\s*", RegexOptions.Multiline)]
    private static partial Regex MarkdownHeadingRegex();

    [GeneratedRegex(@"^[\*\+]\s+", RegexOptions.Multiline)]
    private static partial Regex MarkdownAltBulletRegex();

    [GeneratedRegex(
        @"^(примечание|note|disclaimer|важно|предупреждение|комментарий|пояснение)\s*:",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MetaLineRegex();
}

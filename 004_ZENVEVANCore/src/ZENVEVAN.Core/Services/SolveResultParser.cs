/*
 * Splits a model's solution text into its answer, solution and explanation sections, and maps a
 * verification status to the message shown to the user.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Services;

public sealed record SolveResult(string Answer, string Solution, string Explanation);

public static class SolveResultParser
{
    /// <summary>
    /// Matches heading lines of one to three '#' characters that carry one of the three section
    /// names. The optional \r allows CRLF text, and the timeout is 100 ms.
    /// </summary>
    private static readonly Regex Sections = new(@"(?m)^\s*#{1,3}\s+(Ответ|Решение|Объяснение)\s*\r?$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static SolveResult? Parse(string? text)
    {
        var matches = Sections.Matches(text!);
        // Requires exactly three headings, in the order answer, solution, explanation. Extra,
        // missing or reordered headings give null.
        if (matches.Count != 3 || matches[0].Groups[1].Value != "Ответ" ||
            matches[1].Groups[1].Value != "Решение" || matches[2].Groups[1].Value != "Объяснение")
            return null;
        var values = new string[3];
        for (var i = 0; i < 3; i++)
        {
            // Each body runs from the end of its heading to the next heading, or to the end of the
            // text for the last one. Text before the first heading is discarded. An empty body
            // makes the whole result null.
            var start = matches[i].Index + matches[i].Length;
            var end = i < 2 ? matches[i + 1].Index : text!.Length;
            values[i] = text![start..end].Trim();
            if (string.IsNullOrWhiteSpace(values[i])) return null;
        }
        return new SolveResult(values[0], values[1], values[2]);
    }
}

/// <summary>
/// Checks is used only by the PartiallyVerified message, and any status outside the three known
/// ones falls back to the generic "not available" message.
/// </summary>
public sealed record SolveVerificationResult(string Status, int Checks, string? ErrorCategory)
{
    public string Message => Status switch
    {
        "Verified" => "Проверка Zalsalia: подтверждены вычисление и итог для поддерживаемого простого условия. Это не проверка всех пояснений.",
        "PartiallyVerified" => $"Проверка Zalsalia: проверено вычислений — {Checks}. Полное решение автоматически не подтверждено.",
        "Rejected" => "В решении обнаружено противоречие. Результат не принят, баллы не списаны.",
        _ => "Проверка Zalsalia: автоматическое подтверждение для этой задачи недоступно. Проверьте решение самостоятельно."
    };
}

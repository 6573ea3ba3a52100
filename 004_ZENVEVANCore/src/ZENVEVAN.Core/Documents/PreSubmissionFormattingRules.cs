/*
 * Derives document formatting from a default profile, chosen by one flag, plus overrides parsed
 * from free-text requirements. The font, size in half-points, line spacing and margins in twips
 * are covered, and a Russian description is recorded for each override accepted. The file also
 * defines audit severities, single audit findings, and a report that says whether any finding can
 * be fixed automatically.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZENVEVAN.Core.Formatting;

namespace ZENVEVAN.Core.Documents;

public sealed record PreSubmissionFormattingRules(
    string Font,
    int FontHalfPoints,
    int LineTwips,
    uint Left,
    uint Right,
    int Top,
    int Bottom,
    IReadOnlyList<string> RecognizedRules)
{
    public static PreSubmissionFormattingRules Resolve(bool welreRio, string requirements)
    {
        // Requirements over 8000 characters are rejected before any regex runs.
        if (requirements.Length > 8000) throw new ArgumentException("requirements_limit");
        var profile = welreRio ? DocumentFormattingProfile.WelreRio : DocumentFormattingProfile.Gost732;
        var font = "Times New Roman";
        // Defaults are 28 half-points, which is 14 pt, and 360 twips, which is 1.5 lines at 240
        // twips per line.
        var halfPoints = 28;
        var line = 360;
        uint left = profile.MarginLeftTwips, right = profile.MarginRightTwips;
        int top = (int)profile.MarginVerticalTwips, bottom = top;
        var rules = new List<string>();
        var text = requirements;
        // Each pattern matches only a segment bounded by line starts or ends or semicolons, and
        // only the first match counts.
        var fontMatch = Find(text, @"(?:^|[\r\n;])\s*шрифт\s*:\s*(Times New Roman|Arial|Calibri)\s*(?:$|[\r\n;,])");
        if (fontMatch.Success) { font = fontMatch.Groups[1].Value; rules.Add("Шрифт: " + font); }
        var sizeMatch = Find(text, @"(?:^|[\r\n;])\s*(?:кегль|размер шрифта)\s*:\s*(\d{1,2}(?:[.,]5)?)\s*(?:пт|pt)?\s*(?:$|[\r\n;])");
        // Sizes outside 8–24 pt are ignored; e.g. "12,5 пт" gives 25 half-points.
        if (sizeMatch.Success && Number(sizeMatch.Groups[1].Value) is >= 8 and <= 24)
        {
            halfPoints = (int)(Number(sizeMatch.Groups[1].Value) * 2);
            rules.Add("Размер шрифта: " + (halfPoints / 2m) + " пт");
        }
        var lineMatch = Find(text, @"(?:^|[\r\n;])\s*межстрочный интервал\s*:\s*(1(?:[.,](?:0|15|5))?|2(?:[.,]0)?)\s*(?:$|[\r\n;])");
        // For example, "1,15" gives 1.15 × 240 = 276 twips.
        if (lineMatch.Success) { line = (int)Math.Round(Number(lineMatch.Groups[1].Value) * 240); rules.Add("Межстрочный интервал: " + lineMatch.Groups[1].Value); }
        // Each side pairs its Russian name with a setter that writes the matching local variable.
        foreach (var side in new[] { ("левое", (Action<int>)(v => left = (uint)v)), ("правое", v => right = (uint)v), ("верхнее", v => top = v), ("нижнее", v => bottom = v) })
        {
            var margin = Find(text, @"(?:^|[\r\n;])\s*" + side.Item1 + @" поле\s*:\s*(\d{1,2}(?:[.,]\d{1,2})?)\s*(мм|см)\s*(?:$|[\r\n;])");
            if (!margin.Success) continue;
            // For example, "2,5 см" is 25 mm, and 25 × 1440 / 25.4 ≈ 1417.3 rounds to 1417 twips;
            // values outside 5–50 mm are skipped.
            var mm = Number(margin.Groups[1].Value) * (margin.Groups[2].Value.Equals("см", StringComparison.OrdinalIgnoreCase) ? 10 : 1);
            if (mm < 5 || mm > 50) continue;
            side.Item2((int)Math.Round(mm * 1440 / 25.4m, MidpointRounding.AwayFromZero));
            rules.Add($"{side.Item1} поле: {mm} мм");
        }
        return new PreSubmissionFormattingRules(font, halfPoints, line, left, right, top, bottom, rules);
    }
    /// <summary>
    /// The 100 ms timeout makes a slow match throw RegexMatchTimeoutException instead of running
    /// on.
    /// </summary>
    private static Match Find(string input, string pattern) => Regex.Match(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Accepts a comma or a dot as the decimal mark.
    /// </summary>
    private static decimal Number(string value) => decimal.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
}

/// <summary>
/// Info and Warning are aliases with the same values as Correct and Attention.
/// </summary>
public enum AuditSeverity { Correct, Attention, Error, Info = Correct, Warning = Attention }

public sealed record DocumentAuditFinding(AuditSeverity Severity, string Code, string Location, string Message, bool CanFix = false)
{
    /// <summary>
    /// Attention, and any value other than Correct or Error, displays as needing attention.
    /// </summary>
    public string DisplaySeverity => Severity switch { AuditSeverity.Correct => "✓ Правильно", AuditSeverity.Error => "✕ Ошибка", _ => "⚠ Требует внимания" };
}

public sealed record PreSubmissionReport(IReadOnlyList<DocumentAuditFinding> Findings, int ParagraphsChecked, string Profile)
{
    public bool HasAutomaticFixes => Findings.Any(x => x.CanFix);
}

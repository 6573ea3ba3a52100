/*
 * Cleans free text before storage and offers two checks that inspect text without changing it.
 * SanitizePlainText runs a fixed pipeline: Unicode compatibility normalization, removal of
 * control, zero-width and bidirectional formatting characters, removal of script blocks and then
 * any remaining tags, collapsing of long character runs, trimming and finally truncation. The
 * named wrappers only choose the length limit from ValidationLimits.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Security;

public static partial class InputSanitizer
{
    private static readonly Regex HtmlTagPattern = HtmlTagRegex();
    private static readonly Regex ScriptPattern = ScriptTagRegex();
    private static readonly Regex ControlCharsPattern = ControlCharsRegex();
    private static readonly Regex RepeatedCharsPattern = RepeatedCharsRegex();

    public static string SanitizePlainText(string? input, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // FormKC folds compatibility forms, such as fullwidth letters, into their ordinary forms
        // before the patterns run.
        var normalized = input.Normalize(NormalizationForm.FormKC);
        normalized = ControlCharsPattern.Replace(normalized, string.Empty);
        normalized = normalized.Replace('\0', ' ');
        // Script blocks go before generic tags: '<script>x</script>hi' becomes 'hi', whereas
        // stripping tags alone would leave 'xhi'.
        normalized = ScriptPattern.Replace(normalized, string.Empty);
        normalized = HtmlTagPattern.Replace(normalized, string.Empty);
        // A run of seven or more of one character is cut to three, so '!!!!!!!' becomes '!!!'
        // while six in a row stay; newlines are not matched by '.'.
        normalized = RepeatedCharsPattern.Replace(normalized, m => m.Value[..Math.Min(3, m.Value.Length)]);
        normalized = normalized.Trim();

        // The limit applies after trimming, so it counts cleaned characters.
        if (normalized.Length > maxLength)
        {
            normalized = normalized[..maxLength];
        }

        return normalized;
    }

    public static string SanitizeTeacherName(string? input)
        => SanitizePlainText(input, ValidationLimits.TeacherFullNameMax);

    public static string SanitizeTeacherField(string? input)
        => SanitizePlainText(input, ValidationLimits.TeacherFieldMax);

    public static string SanitizeWorkTypeName(string? input)
        => SanitizePlainText(input, ValidationLimits.WorkTypeNameMax);

    public static string SanitizeWorkTypeStructure(string? input)
        => SanitizePlainText(input, ValidationLimits.WorkTypeStructureMax);

    public static string SanitizeModerationComment(string? input)
        => SanitizePlainText(input, ValidationLimits.ModerationCommentMax);

    public static string SanitizeModerationMessage(string? input)
        => SanitizePlainText(input, ValidationLimits.ModerationMessageMax);

    public static bool ContainsDangerousPatterns(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return false;
        }

        // Any semicolon or double hyphen is enough, so ordinary prose such as 'a; b' returns true.
        return HtmlTagPattern.IsMatch(input)
               || ScriptPattern.IsMatch(input)
               || input.Contains("--", StringComparison.Ordinal)
               || input.Contains(';', StringComparison.Ordinal)
               || input.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
               || input.Contains("<iframe", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSpamLikeText(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return true;
        }

        var trimmed = input.Trim();
        if (trimmed.Length < 3)
        {
            return true;
        }

        var letters = trimmed.Count(char.IsLetter);
        if (letters == 0)
        {
            return true;
        }

        // Text counts as spam-like when letters make up less than a quarter of the trimmed length:
        // '1234a' gives 1/5 = 0.2 and is flagged, while '12ab' gives 0.5 and is not.
        return (double)letters / trimmed.Length < 0.25;
    }

    [GeneratedRegex("<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex("<script[\\s\\S]*?>[\\s\\S]*?</script>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScriptTagRegex();

    [GeneratedRegex("[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F\\u007F-\\u009F\\u200B-\\u200F\\u202A-\\u202E\\u2060-\\u206F\\uFEFF]", RegexOptions.CultureInvariant)]
    private static partial Regex ControlCharsRegex();

    [GeneratedRegex("(.)\\1{6,}", RegexOptions.CultureInvariant)]
    private static partial Regex RepeatedCharsRegex();
}

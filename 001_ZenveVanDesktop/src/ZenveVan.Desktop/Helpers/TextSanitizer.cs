/*
 * Drops control characters from text but keeps carriage returns, line feeds and tabs, and caps how
 * many characters are kept. Null or empty input gives an empty string.
 */
namespace ZenveVan.Desktop.Helpers;

public static class TextSanitizer
{
    public static string SanitizeText(string? input)
    {
        return SanitizeText(input, int.MaxValue);
    }

    public static string SanitizeText(string? input, int maxLength)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(Math.Min(input.Length, maxLength));
        int count = 0;

        foreach (char c in input)
        {
            // The limit counts kept characters, so dropped control characters don't use it up: a
            // limit of 3 on a, NUL, b, c, d gives abc.
            if (count >= maxLength)
            {
                break;
            }

            if (c == '\0')
            {
                continue;
            }

            if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
            {
                continue;
            }

            sb.Append(c);
            count++;
        }

        return sb.ToString();
    }

    public static string SanitizeTextWithLimit(string input)
    {
        return SanitizeText(input, UiLimits.MaxRequestTextLength);
    }
}

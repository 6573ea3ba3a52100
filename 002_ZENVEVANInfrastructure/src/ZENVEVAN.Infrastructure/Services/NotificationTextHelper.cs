namespace ZENVEVAN.Infrastructure.Services;

internal static class NotificationTextHelper
{
    public static string Truncate(string? text, int maxLength = 140)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var trimmed = text.Trim().Replace("\r\n", " ").Replace('\n', ' ');
        while (trimmed.Contains("  ", StringComparison.Ordinal))
        {
            trimmed = trimmed.Replace("  ", " ", StringComparison.Ordinal);
        }

        return trimmed.Length <= maxLength
            ? trimmed
            : trimmed[..(maxLength - 1)] + "…";
    }
}

/*
 * Cuts generated text to a character budget clamped to 1..MaxGeneratedTextChars: a budget of 0
 * keeps one character, no budget keeps all of it, and the flag is true only when characters were
 * removed; null text becomes empty.
 */
namespace ZENVEVAN.Core.Security;

/// <summary>Ограничивает длину сгенерированного текста от бюджета ballots.</summary>
public static class GeneratedTextCap
{
    public static (string Text, bool Truncated) Apply(string? text, int? maxChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (string.Empty, false);
        }

        if (!maxChars.HasValue)
        {
            return (text, false);
        }

        var cap = Math.Clamp(maxChars.Value, 1, GenerationRequestLimits.MaxGeneratedTextChars);
        if (text.Length <= cap)
        {
            return (text, false);
        }

        return (text[..cap], true);
    }
}

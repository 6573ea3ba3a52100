/*
 * Tests three InputSanitizer checks. SanitizePlainText strips markup, invisible and control
 * characters, squeezes long repeats, normalizes width and truncates to a limit.
 * ContainsDangerousPatterns flags tag, script-URL and SQL-like input. IsSpamLikeText flags blank,
 * very short or symbol-heavy text.
 */
using Xunit;
using ZENVEVAN.Core.Security;

namespace ZenveVan.Tests.Core;

public class InputSanitizerTests
{
    /// <summary>
    /// The last row shows truncation applies after cleaning, cutting a 13-letter word to its first
    /// 5.
    /// </summary>
    [Theory]
    [InlineData("  <b>Иванов</b>\u200B И.И.\u0007  ", 200, "Иванов И.И.")] // теги, невидимые и управляющие символы
    [InlineData("Ураааааааа!", 200, "Урааа!")]                            // повтор 7+ символов сжимается до трёх
    [InlineData("ＭＳＵ кафедра", 200, "MSU кафедра")]                      // NFKC: полноширинные латинские буквы
    [InlineData("Преподаватель", 5, "Препо")]
    public void PlainTextIsCleanedAndTruncated(string input, int max, string expected) =>
        Assert.Equal(expected, InputSanitizer.SanitizePlainText(input, max));

    /// <summary>
    /// Unlike the b tags in the first row, whose inner text survives, a script element loses its
    /// body as well as its tags.
    /// </summary>
    [Fact]
    public void ScriptBodyIsDropped() =>
        Assert.Equal("ab", InputSanitizer.SanitizePlainText("a<script>alert(1)</script>b", 100));

    [Theory]
    [InlineData("<iframe src=x>", true)]
    [InlineData("javascript:alert(1)", true)]
    [InlineData("x'; DROP TABLE users --", true)]
    [InlineData("Иванов Иван Иванович", false)]
    public void DangerousPatternsAreDetected(string input, bool expected) =>
        Assert.Equal(expected, InputSanitizer.ContainsDangerousPatterns(input));

    /// <summary>
    /// Both blank input and two-letter input count as spam, as does text made almost entirely of
    /// punctuation.
    /// </summary>
    [Theory]
    [InlineData("   ", true)]
    [InlineData("ok", true)]
    [InlineData("!!!???### 1", true)]
    [InlineData("Хорошая работа", false)]
    public void SpamLikeTextIsDetected(string input, bool expected) =>
        Assert.Equal(expected, InputSanitizer.IsSpamLikeText(input));
}

/*
 * Tests UserFacingErrorMapper, which turns exceptions into Russian messages for the user. HTTP
 * failures map by status code, or by an error code embedded in the message when one is present.
 * InvalidOperationException maps by embedded code, with an optional context prefix, or passes
 * Russian text through. Timeouts hidden inside cancellation exceptions are told apart from real
 * cancellation. File paths are masked, and Sanitize swaps technical text for a caller-given
 * fallback.
 */
using Xunit;
using System.Net;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Tests.Core;

public class UserFacingErrorMapperTests
{
    private const string Timeout = "Превышено время ожидания. Проверьте интернет и повторите попытку.";

    /// <summary>
    /// The 400 and 409 rows map by the embedded code, not by status. GatewayTimeout gets a server
    /// message rather than the timeout one. With no status, the message text itself selects the
    /// connection error.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "boom", "Слишком много запросов. Подождите немного и повторите.")]
    [InlineData(HttpStatusCode.Unauthorized, "boom", "Сессия истекла. Войдите в аккаунт заново.")]
    [InlineData(HttpStatusCode.GatewayTimeout, "boom", "Сервер временно недоступен. Проверьте интернет и повторите через минуту.")]
    [InlineData(HttpStatusCode.BadRequest, "HTTP 400: insufficient_balance", "Недостаточно баллов.")]
    [InlineData(HttpStatusCode.Conflict, "HTTP 409: settlement_outcome_unknown", "Не удалось подтвердить результат списания. Проверьте историю и баланс перед повторной генерацией. Не запускайте новую попытку сразу.")]
    [InlineData(HttpStatusCode.InternalServerError, "boom", "Сервер временно недоступен. Попробуйте позже.")]
    [InlineData(null, "No such host is known.", "Нет соединения с сервером. Проверьте интернет и повторите попытку.")]
    public void HttpFailuresMapByStatusAndCode(HttpStatusCode? status, string message, string expected) =>
        Assert.Equal(expected, UserFacingErrorMapper.ToUserMessage(new HttpRequestException(message, null, status)));

    /// <summary>
    /// Context is prefixed with ". " between it and the mapped text. Unrecognized English text gets
    /// a generic message, while Russian text is returned unchanged.
    /// </summary>
    [Theory]
    [InlineData("Generation failed: insufficient_balance", null, "Недостаточно баллов.")]
    [InlineData("Generation failed: insufficient_balance", "Генерация", "Генерация. Недостаточно баллов.")]
    [InlineData("Sequence contains no elements", null, "Невозможно выполнить операцию. Попробуйте ещё раз.")]
    [InlineData("Шаблон не выбран", null, "Шаблон не выбран")]
    public void InvalidOperationUsesEmbeddedCodeOrSafeRussianText(string message, string? context, string expected) =>
        Assert.Equal(expected, UserFacingErrorMapper.ToUserMessage(new InvalidOperationException(message), context));

    /// <summary>
    /// A TimeoutException found as the inner exception or inside an AggregateException yields the
    /// timeout text. Only a bare OperationCanceledException reads as cancellation.
    /// </summary>
    public static TheoryData<Exception, string> Cancellations => new()
    {
        { new TaskCanceledException("Request canceled", new TimeoutException()), Timeout },
        { new AggregateException(new TimeoutException()), Timeout },
        { new OperationCanceledException(), "Операция отменена." },
    };

    [Theory]
    [MemberData(nameof(Cancellations))]
    public void TimeoutIsNotReportedAsUserCancellation(Exception exception, string expected) =>
        Assert.Equal(expected, UserFacingErrorMapper.ToUserMessage(exception));

    /// <summary>
    /// The whole absolute path is replaced by a placeholder, while the surrounding Russian wording
    /// is kept.
    /// </summary>
    [Fact]
    public void AbsolutePathsAreStripped() =>
        Assert.Equal("Не удалось записать [путь]", UserFacingErrorMapper.ToUserMessage(
            new SettingsStorageException(@"Не удалось записать C:\Users\ivan\AppData\settings.json", new IOException())));

    /// <summary>
    /// A .NET type name with a stack-frame and source path marks the text as technical, so the
    /// fallback is returned instead.
    /// </summary>
    [Fact]
    public void TechnicalTextFallsBack() =>
        Assert.Equal("запасной", UserFacingErrorMapper.Sanitize("System.IO.IOException at Foo.Bar() in /home/ivan/a.cs", "запасной"));
}

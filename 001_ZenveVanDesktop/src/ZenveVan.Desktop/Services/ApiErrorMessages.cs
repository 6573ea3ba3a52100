/*
 * Turns a failed GenerationResult, whose ErrorMessage carries a server code, into a title and
 * message pair for the user. It also shows a success or warning notice through
 * IUserNotificationService.
 */
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Desktop.Services;

/// <summary>Тексты для пользователя по неуспешному результату генерации/решения (код сервера в ErrorMessage).</summary>
public static class ApiErrorMessages
{
    public const string Unexpected = "Не удалось выполнить запрос. Проверьте подключение и повторите попытку.";

    /// <summary>(заголовок, сообщение) для неуспешного результата.</summary>
    public static (string Title, string Message) FromResult(GenerationResult result)
    {
        var code = result.ErrorMessage?.Trim();
        // Arms are tried in order: the known balance and subscription codes, then empty input,
        // then a plan validation text from AttachmentPlanWishes, then text that
        // UserFacingErrorMapper accepts as localized Russian, and finally MapApiCode for any other
        // code. The code is trimmed first, so "insufficient_balance" with surrounding spaces still
        // matches.
        return code switch
        {
            "insufficient_balance" => ("Недостаточно баллов", "Недостаточно баллов. Пополните баланс и повторите запрос."),
            "subscription_required" => ("Нужна подписка", "Эта функция доступна по подписке. Оформите тариф и повторите запрос."),
            "subscription_limit_reached" => ("Лимит подписки исчерпан", "Лимит по тарифу на этот период исчерпан. Смените тариф или пополните баллы."),
            null or "" => ("Ошибка", Unexpected),
            _ when ZENVEVAN.Core.Documents.AttachmentPlanWishes.ValidationMessage(code) is { } plan => ("Проверьте план", plan),
            _ when UserFacingErrorMapper.LooksLikeSafeLocalizedRussian(code) => ("Проверьте данные", UserFacingErrorMapper.Sanitize(code, Unexpected)),
            _ => ("Ошибка", UserFacingErrorMapper.MapApiCode(code))
        };
    }

    /// <summary>Показывает пользователю итог неуспешной генерации/решения.</summary>
    public static Task ShowGenerationResultAsync(this IUserNotificationService notifications, GenerationResult result)
    {
        if (result.Success)
        {
            notifications.ShowSuccess("Готово.");
            return Task.CompletedTask;
        }
        var (title, message) = FromResult(result);
        // Title and message are joined into one warning line of the form "title. message".
        notifications.ShowWarning($"{title}. {message}");
        return Task.CompletedTask;
    }
}

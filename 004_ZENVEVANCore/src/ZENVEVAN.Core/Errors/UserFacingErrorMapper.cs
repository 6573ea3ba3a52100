/*
 * Turns exceptions, HTTP failures and server error codes into short Russian messages for end
 * users. ToUserMessage unwraps a lone inner exception and dispatches on exception type, sending
 * HTTP failures to MapHttpRequest, which checks the status code and digits or keywords in the
 * message text before falling back to MapApiCode's code table. Codes are pulled from message text
 * by ExtractApiCode and TryExtractEmbeddedCode. A mapped result holding the generic "server
 * rejected" phrase counts as an unknown code, so callers can fall through. Free text is passed on
 * only when mostly Cyrillic and free of technical markers, with absolute paths replaced by a
 * placeholder.
 */
using System.Net;
using System.Net.Http;
using ZENVEVAN.Core.Models;
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Errors;

/// <summary>Maps exceptions and API codes to safe end-user Russian messages.</summary>
public static class UserFacingErrorMapper
{
    /// <summary>
    /// Matches Windows drive paths such as C:\dir\file, UNC paths starting with two backslashes,
    /// and Unix paths under home, Users, var, tmp or opt. Each match runs until whitespace or a
    /// quote. Sanitize, LooksLikeSafeLocalizedRussian and ContainsTechnicalLeak all use it, hence
    /// the compiled option.
    /// </summary>
    private static readonly Regex AbsolutePathRegex = new(
        @"([A-Za-z]:\\[^\s""']+|\\\\[^\s""']+|/(?:home|Users|var|tmp|opt)/[^\s""']+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Context is an optional operation name that some branches prefix to the message. Every branch
    /// returns a non-empty string, and the default branch ends in Unknown.
    /// </summary>
    public static string ToUserMessage(Exception exception, string? context = null)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Only an AggregateException with exactly one inner exception is unwrapped. With several
        // inner exceptions it matches no specific case and reaches the default branch.
        Exception root = exception is AggregateException { InnerExceptions.Count: 1 } agg
            ? agg.InnerExceptions[0]
            : exception;

        // Case order matters. TaskCanceledException derives from OperationCanceledException, so
        // the timeout-flavoured cancellations must be tested before plain cancellation.
        // DirectoryNotFoundException and FileNotFoundException derive from IOException, so they
        // must come before the general IOException case.
        switch (root)
        {
            case SettingsStorageException:
                // The exception's own text is shown only if Sanitize accepts it; an empty or leaky
                // message yields the fixed settings message.
                return Sanitize(root.Message, "Не удалось сохранить настройки. Попробуйте ещё раз.");
            case HttpRequestException httpEx:
                return MapHttpRequest(httpEx, context);
            // A cancellation counts as a timeout when it wraps a TimeoutException or its message
            // mentions "Timeout" in any case. All other cancellations fall to the next cases.
            case TaskCanceledException when root.InnerException is TimeoutException:
            case OperationCanceledException when root.Message.Contains("Timeout", StringComparison.OrdinalIgnoreCase):
                return "Превышено время ожидания. Проверьте интернет и повторите попытку.";
            case TaskCanceledException:
            case OperationCanceledException:
                return "Операция отменена.";
            case TimeoutException:
                return "Превышено время ожидания. Проверьте интернет и повторите попытку.";
            case UnauthorizedAccessException:
                return "Нет доступа к файлу или папке. Выберите другую папку или проверьте права доступа.";
            case DirectoryNotFoundException or FileNotFoundException:
                return "Файл или папка не найдены. Проверьте путь и повторите попытку.";
            case IOException ioEx:
                // Disk-full is recognised only by Russian or English phrases in the message text,
                // not by an error code.
                if (ContainsIgnoreCase(ioEx.Message, "недостаточно места") ||
                    ContainsIgnoreCase(ioEx.Message, "not enough space") ||
                    ContainsIgnoreCase(ioEx.Message, "disk full"))
                {
                    return "Недостаточно места на диске. Освободите место и повторите операцию.";
                }

                return "Не удалось сохранить или прочитать файл. Проверьте доступ к папке и свободное место.";
            case ArgumentException or FormatException:
                return WithContext(context, "Некорректные данные. Проверьте заполнение полей.");
            // First tries a machine code at the end of the message. For example, "Request failed:
            // insufficient_balance" yields insufficient_balance and the "not enough points" text.
            // An unknown code falls through to the Russian-text check and then to the generic
            // message.
            case InvalidOperationException invalidOp:
                var embeddedCode = TryExtractEmbeddedCode(invalidOp.Message);
                if (!string.IsNullOrWhiteSpace(embeddedCode))
                {
                    var mapped = MapApiCode(embeddedCode, context);
                    // Only a code found in MapApiCode's table is used here, so an unrecognised
                    // code does not replace a readable Russian message.
                    if (!IsUnknownApiCodeFallback(mapped, embeddedCode))
                        return mapped;
                }

                if (LooksLikeSafeLocalizedRussian(invalidOp.Message))
                    return Sanitize(invalidOp.Message, Unknown(context));

                return WithContext(context, "Невозможно выполнить операцию. Попробуйте ещё раз.");
            default:
                return Unknown(context);
        }
    }

    /// <summary>
    /// Branches are checked in a fixed order: timeouts and gateway errors, rate limiting, 401, 403,
    /// 413, 400, 503 or "disabled", other 5xx, then other 4xx. Text checks let a message such as
    /// "HTTP 504: ..." match even when StatusCode is null. With no status and no matching text, the
    /// connection message is returned.
    /// </summary>
    public static string MapHttpRequest(HttpRequestException httpEx, string? context = null)
    {
        var status = httpEx.StatusCode;
        var raw = httpEx.Message ?? string.Empty;
        // The part after "HTTP <status>:" is preferred. Without that marker, the code after the
        // last colon or the whole trimmed message is used.
        var code = ExtractApiCode(raw) ?? TryExtractEmbeddedCode(raw);

        if (status is HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout or HttpStatusCode.BadGateway ||
            ContainsIgnoreCase(raw, "timeout") ||
            raw.Contains("408", StringComparison.Ordinal) ||
            raw.Contains("502", StringComparison.Ordinal) ||
            raw.Contains("504", StringComparison.Ordinal))
        {
            // A recognised code beats the generic timeout text. For example, "HTTP 504:
            // ai_provider_timeout" extracts ai_provider_timeout and returns the AI-timeout message
            // instead of "server unavailable".
            var mappedTimeout = MapApiCode(code, context);
            if (!string.IsNullOrWhiteSpace(code) && !IsUnknownApiCodeFallback(mappedTimeout, code))
                return mappedTimeout;

            return "Сервер временно недоступен. Проверьте интернет и повторите через минуту.";
        }

        // EqualsCode normalises both sides to lower case, so RATE_LIMITED and rate_limited match
        // alike.
        if (status is HttpStatusCode.TooManyRequests ||
            raw.Contains("429", StringComparison.Ordinal) ||
            EqualsCode(code, "rate_limit") ||
            EqualsCode(code, "too_many_requests") ||
            EqualsCode(code, "RATE_LIMITED"))
        {
            return "Слишком много запросов. Подождите немного и повторите.";
        }

        if (status is HttpStatusCode.Unauthorized ||
            EqualsCode(code, "unauthorized") ||
            raw.Contains("401", StringComparison.Ordinal))
        {
            return "Сессия истекла. Войдите в аккаунт заново.";
        }

        if (status is HttpStatusCode.Forbidden ||
            EqualsCode(code, "forbidden") ||
            raw.Contains("403", StringComparison.Ordinal))
        {
            return "Недостаточно прав для выполнения операции.";
        }

        if (status is HttpStatusCode.RequestEntityTooLarge ||
            EqualsCode(code, "file_too_large") ||
            raw.Contains("413", StringComparison.Ordinal))
        {
            return "Файл слишком большой. Максимальный размер — 15 МБ.";
        }

        // A 400 has no fixed text and defers to the code table. A missing or unknown code gives
        // MapApiCode's generic "server rejected" message.
        if (status is HttpStatusCode.BadRequest || raw.Contains("400", StringComparison.Ordinal))
        {
            return MapApiCode(code, context);
        }

        // This is reached only after the 400 branch, so "HTTP 400: assistant_disabled" is mapped
        // through the code table, not here.
        if (status is HttpStatusCode.ServiceUnavailable ||
            raw.Contains("503", StringComparison.Ordinal) ||
            ContainsIgnoreCase(raw, "disabled"))
        {
            return string.IsNullOrWhiteSpace(context)
                ? "Сервис временно недоступен. Попробуйте позже."
                : $"{context}. Сервис временно недоступен.";
        }

        // A null status matches neither relational pattern, so requests that got no response skip
        // both branches and reach the final connection message.
        if (status is >= HttpStatusCode.InternalServerError)
        {
            return "Сервер временно недоступен. Попробуйте позже.";
        }

        // Catches the remaining client errors, such as 404 or 409, which the code table maps or
        // reports as generically rejected.
        if (status is >= HttpStatusCode.BadRequest)
        {
            return MapApiCode(code, context);
        }

        return "Нет соединения с сервером. Проверьте интернет и повторите попытку.";
    }

    /// <summary>
    /// NormalizeCode trims whitespace and quotes and lower-cases the code, so
    /// "\"Insufficient_Balance\"" matches insufficient_balance. Null or blank input becomes an
    /// empty string and takes the unknown branch.
    /// </summary>
    public static string MapApiCode(string? code, string? context = null)
    {
        var normalized = NormalizeCode(code);

        // Aliases joined by "or" share one message. New codes must be added in lower case because
        // the input is lower-cased before matching.
        var message = normalized switch
        {
            "insufficient_balance" => "Недостаточно баллов.",
            "payment_package_invalid" => "Цена или состав пакета изменились. Обновите приложение и выберите пакет заново.",
            "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
            "text_too_long" => "Текст слишком длинный для обработки.",
            "parse_failed" => "Не удалось разобрать ответ. Попробуйте снова.",
            "assistant_disabled" => "AI-помощник временно недоступен.",
            "collection_not_found" => "Коллекция не найдена.",
            "thread_not_found" => "Диалог не найден.",
            "session_not_found" => "Сессия не найдена.",
            "invalid_input" => "Проверьте введённые данные.",
            "settlement_failed" => "Генерация завершилась, но списание баллов не прошло. Обновите баланс и обратитесь в поддержку, если баллы не изменились.",
            "invalid_estimate" => "Не удалось рассчитать стоимость. Повторите оценку.",
            "unsupported_file_type" => "Этот тип файла не поддерживается. Прикрепите DOCX, PDF, TXT, MD, DOC или RTF.",
            "file_too_large" => "Файл слишком большой. Максимальный размер — 15 МБ.",
            "file_required" or "file required" => "Файл не был принят. Выберите файл ещё раз.",
            "email_verification_required" or "email_not_confirmed" => "Подтвердите email, чтобы продолжить.",
            "invalid_credentials" => "Неверный email или пароль.",
            "account_locked" or "lockout" or "user_locked" =>
                "Аккаунт временно заблокирован из‑за нескольких неудачных попыток. Попробуйте позже.",
            "rate_limited" or "too_many_requests" or "rate_limit" =>
                "Слишком много запросов. Подождите немного и повторите.",
            "payment_failed" => "Оплата не завершена. Если средства списаны, баланс обновится после подтверждения.",
            "payment_pending" => "Платёж создан, но подтверждение ещё не получено. Баланс обновится после подтверждения оплаты.",
            "payment_canceled" or "payment_cancelled" => "Оплата отменена.",
            "generation_failed" => "Не удалось выполнить генерацию. Попробуйте ещё раз.",
            "editable_draft_not_usable" => "Модель не подготовила развёрнутый редактируемый проект. Баллы не списаны. Проверьте материалы и повторите позже.",
            "ai_provider_timeout" => "Не удалось дождаться ответа AI-сервиса. Работа не сохранена, баллы за неё не списаны. Проверьте историю и соединение перед новой попыткой.",
            "settlement_outcome_unknown" => "Не удалось подтвердить результат списания. Проверьте историю и баланс перед повторной генерацией. Не запускайте новую попытку сразу.",
            "invalid_source_references" => "Ответ AI не прошёл проверку ссылок на источники. Работа не сохранена, баллы за неё не списаны. Проверьте доступные материалы перед новой попыткой.",
            "consistency_rejected" => "Итоговая проверка обнаружила существенные несоответствия в содержании. Работа не сохранена, баллы за неё не списаны. Обратитесь в поддержку.",
            "sources_choice_required_timeout" => "Поиск источников превысил время ожидания. AI не запускался, баллы не списаны. Добавьте свои источники или продолжите без автоматической библиографии.",
            "sources_choice_required_quota" => "Достигнут лимит запросов или бюджета реестров источников. AI не запускался, баллы не списаны. Добавьте свои источники или продолжите без автоматической библиографии.",
            "sources_choice_required_unavailable" or "verified_sources_unavailable" => "Реестры источников сейчас недоступны. AI не запускался, баллы не списаны. Добавьте свои источники или продолжите без автоматической библиографии.",
            "sources_choice_required_insufficient" => "По теме не найдено подходящих проверенных источников. AI не запускался, баллы не списаны. Добавьте свои источники или продолжите без автоматической библиографии.",
            "invalid_ai_output" => "AI вернул обрезанный или недопустимый ответ. Работа не сохранена, баллы за неё не списаны. Попробуйте другой уровень генерации.",
            "physical_page_contract_mismatch" => "Готовый документ не соответствует требованию к физическим страницам или оформлению. Баллы не списаны. Обратитесь в поддержку; не запускайте повторную генерацию сразу.",
            "physical_renderer_unavailable" or "physical_pagination_unverified" => "Не удалось независимо проверить страницы готового документа. Баллы не списаны. Повторная платная генерация для проверки страниц не нужна.",
            "docx_table_data_loss" or "docx_text_loss" or "docx_artifact_limit" => "Не удалось сформировать проверенный DOCX: обнаружена потеря содержимого или превышен размер файла. Баллы не списаны. Обратитесь в поддержку.",
            "section_overflow" => "AI превысил допустимый объём раздела. Работа не сохранена, баллы за неё не списаны. Не запускайте повторно ту же генерацию до исправления ошибки.",
            "invalid_section_output" => "AI вернул раздел с некорректным содержимым или заголовком. Работа не сохранена, баллы за неё не списаны. Обратитесь в поддержку.",
            "invalid_section_plan" or "section_underfilled" or "incomplete_work_coverage" => "AI не подготовил полный раздел требуемого объёма. Работа не сохранена, баллы за неё не списаны. Повторите генерацию или выберите другой уровень.",
            _ => null
        };

        // Known codes get the context as a prefix in the form "context. message".
        if (message is not null)
            return WithContext(context, message);

        // Both unknown-code variants must keep the phrase "Сервер отклонил запрос", because
        // IsUnknownApiCodeFallback detects an unmapped code by that phrase. A known message
        // containing it would be treated as unknown.
        return string.IsNullOrWhiteSpace(context)
            ? "Сервер отклонил запрос. Проверьте данные и повторите попытку."
            : $"{context}. Сервер отклонил запрос.";
    }

    /// <summary>
    /// Follows the same steps as the InvalidOperationException branch of ToUserMessage, but with a
    /// caller-supplied fallback and no context prefix.
    /// </summary>
    public static string MapAuthInvalidOperation(Exception exception, string fallback)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var raw = exception.Message ?? string.Empty;
        var embedded = TryExtractEmbeddedCode(raw);
        if (!string.IsNullOrWhiteSpace(embedded))
        {
            var mapped = MapApiCode(embedded, context: null);
            if (!IsUnknownApiCodeFallback(mapped, embedded))
                return mapped;
        }

        return LooksLikeSafeLocalizedRussian(raw)
            ? Sanitize(raw, fallback)
            : fallback;
    }

    public static string MapPaymentCreateFailure(string? serverOrNetworkDetail) =>
        MapOptionalDetail(serverOrNetworkDetail, "Не удалось создать платёж. Попробуйте позже.");

    /// <summary>
    /// The detail is tried as a code only if, after normalisation, it has at most 64 characters and
    /// no spaces. Otherwise, or if the code is unknown, readable Russian text is sanitised and
    /// shown, and anything else yields the fallback.
    /// </summary>
    public static string MapOptionalDetail(string? detail, string fallback)
    {
        if (string.IsNullOrWhiteSpace(detail))
            return fallback;

        var code = NormalizeCode(detail);
        if (!string.IsNullOrWhiteSpace(code) && code.Length <= 64 && !code.Contains(' '))
        {
            var mapped = MapApiCode(code, context: null);
            if (!IsUnknownApiCodeFallback(mapped, code))
                return mapped;
        }

        return LooksLikeSafeLocalizedRussian(detail)
            ? Sanitize(detail, fallback)
            : fallback;
    }

    public static string MapIoFailure(string? context = null) =>
        string.IsNullOrWhiteSpace(context)
            ? "Не удалось сохранить или прочитать файл. Проверьте доступ к папке и свободное место."
            : $"{context}. Проверьте доступ к папке и свободное место.";

    /// <summary>
    /// Paths are replaced by "[путь]" before the leak check, so a message whose only problem was a
    /// path survives with the placeholder. Any other leak marker returns the fallback.
    /// </summary>
    public static string Sanitize(string? message, string fallback)
    {
        if (string.IsNullOrWhiteSpace(message))
            return fallback;

        var redacted = AbsolutePathRegex.Replace(message, "[путь]");
        if (ContainsTechnicalLeak(redacted))
            return fallback;

        return redacted.Trim();
    }

    /// <summary>
    /// Unlike Sanitize, any absolute path rejects the message outright instead of being redacted.
    /// </summary>
    public static bool LooksLikeSafeLocalizedRussian(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        if (ContainsTechnicalLeak(message))
            return false;

        if (AbsolutePathRegex.IsMatch(message))
            return false;

        var cyrillic = 0;
        var letters = 0;
        foreach (var ch in message)
        {
            if (!char.IsLetter(ch))
                continue;
            letters++;
            // The range from 'А' to 'я' covers the basic Russian upper- and lower-case letters,
            // which are contiguous in Unicode. Ё and ё lie outside that range and are listed
            // separately.
            if ((ch >= 'А' && ch <= 'я') || ch is 'ё' or 'Ё')
                cyrillic++;
        }

        if (letters == 0)
            return false;

        // At least half of the letters must be Cyrillic. For example, "Ошибка API" has 6 Cyrillic
        // letters out of 9, and 12 ≥ 9 passes. A message without letters was already rejected.
        return cyrillic * 2 >= letters;
    }

    /// <summary>
    /// For "HTTP 400: invalid_input" this returns invalid_input. The tail is returned without the
    /// machine-code check, so free text there simply maps as an unknown code. A message with "HTTP
    /// " but no following colon returns null, without the embedded-code fallback.
    /// </summary>
    public static string? ExtractApiCode(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var httpMarker = message.IndexOf("HTTP ", StringComparison.Ordinal);
        if (httpMarker < 0)
            return TryExtractEmbeddedCode(message);

        var rest = message[(httpMarker + "HTTP ".Length)..];
        var colon = rest.IndexOf(':');
        if (colon < 0)
            return null;

        var tail = rest[(colon + 1)..].Trim();
        return string.IsNullOrWhiteSpace(tail) ? null : tail;
    }

    /// <summary>
    /// Takes the text after the last colon, trimmed of spaces and quotes, so "Error:
    /// \"thread_not_found\"" yields thread_not_found. If the colon is the final character or the
    /// tail is not a code, the whole trimmed message is tested instead.
    /// </summary>
    private static string? TryExtractEmbeddedCode(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var lastColon = message.LastIndexOf(':');
        if (lastColon >= 0 && lastColon < message.Length - 1)
        {
            var candidate = message[(lastColon + 1)..].Trim().Trim('"', '\'');
            if (IsMachineCode(candidate))
                return candidate;
        }

        var whole = message.Trim();
        return IsMachineCode(whole) ? whole : null;
    }

    /// <summary>
    /// A code starts with a letter and contains only letters, digits, underscore, dot or hyphen,
    /// with a length of 1 to 64.
    /// </summary>
    private static bool IsMachineCode(string value) =>
        value.Length is > 0 and <= 64
        && !value.Contains(' ')
        && !value.Contains('{')
        && !value.Contains('\\')
        && Regex.IsMatch(value, @"^[A-Za-z][A-Za-z0-9_.-]*$");

    private static string NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return string.Empty;

        return code.Trim().Trim('"', '\'').ToLowerInvariant();
    }

    private static bool EqualsCode(string? code, string expected) =>
        string.Equals(NormalizeCode(code), NormalizeCode(expected), StringComparison.Ordinal);

    /// <summary>
    /// The blank-code condition means an empty code is never reported as "unknown", so callers keep
    /// MapApiCode's generic result in that case.
    /// </summary>
    private static bool IsUnknownApiCodeFallback(string mapped, string code) =>
        mapped.Contains("Сервер отклонил запрос", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(code);

    /// <summary>
    /// Any curly brace rejects the text, which filters JSON-like payloads.
    /// </summary>
    private static bool ContainsTechnicalLeak(string message) =>
        ContainsIgnoreCase(message, "at ")
        || ContainsIgnoreCase(message, "Exception")
        || ContainsIgnoreCase(message, "StackTrace")
        || ContainsIgnoreCase(message, "System.")
        || ContainsIgnoreCase(message, "Newtonsoft")
        || ContainsIgnoreCase(message, "HttpRequestException")
        || message.Contains('{')
        || AbsolutePathRegex.IsMatch(message);

    private static bool ContainsIgnoreCase(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static string WithContext(string? context, string message) =>
        string.IsNullOrWhiteSpace(context) ? message : $"{context}. {message}";

    /// <summary>
    /// With a context, the operation name is quoted in guillemets instead of being used as a
    /// prefix.
    /// </summary>
    private static string Unknown(string? context) =>
        string.IsNullOrWhiteSpace(context)
            ? "Произошла ошибка. Подробности записаны в журнал. Если ошибка повторяется, обратитесь в поддержку."
            : $"Не удалось выполнить операцию «{context}». Подробности записаны в журнал.";
}

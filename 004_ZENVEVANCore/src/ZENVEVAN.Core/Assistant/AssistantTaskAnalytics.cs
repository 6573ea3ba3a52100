/*
 * Builds string-keyed property dictionaries for assistant task analytics events and hands each one
 * to an IProductAnalyticsTracker. Started, completed, failed and export events go through
 * TrackAsync, while the first-task event goes through TrackOnceAsync with a fixed settings key.
 * Two pure helpers sit alongside: a text-length bucket label and a mapping from error codes to
 * Russian user-facing messages. No state is kept between calls, since every method builds a fresh
 * dictionary, and callers supply the event names except for export.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core;

public static class AssistantTaskAnalytics
{
    /// <summary>
    /// Settings key passed to TrackOnceAsync; any once-only behaviour of the first-task event
    /// depends on the tracker using this key.
    /// </summary>
    private const string FirstTaskSettingsKey = "assistant_first_task_tracked";

    public static async Task TrackFirstTaskOnceAsync(
        IProductAnalyticsTracker tracker,
        AssistantTaskType taskType,
        string client,
        CancellationToken cancellationToken = default)
    {
        // The enum name is sent as the task_type value, so AssistantTaskType.Resume gives
        // "Resume".
        await tracker.TrackOnceAsync(
            FirstTaskSettingsKey,
            "assistant_first_task",
            new Dictionary<string, string>
            {
                ["task_type"] = taskType.ToString(),
                ["client"] = client
            },
            cancellationToken).ConfigureAwait(false);
    }

    public static Task TrackStartedAsync(
        IProductAnalyticsTracker tracker,
        string eventName,
        string taskType,
        string client,
        IDictionary<string, string>? extra = null,
        CancellationToken cancellationToken = default)
    {
        // The order of these steps matters: entries in extra can override "client", but task_type
        // is assigned after the merge, so a task_type key in extra is always replaced by the
        // parameter.
        var properties = BuildProps(client, extra);
        properties["task_type"] = taskType;
        return tracker.TrackAsync(eventName, properties, cancellationToken);
    }

    public static Task TrackCompletedAsync(
        IProductAnalyticsTracker tracker,
        string eventName,
        string taskType,
        string client,
        int cost,
        int durationMs,
        CancellationToken cancellationToken = default)
    {
        // Cost and duration are sent as ToString() text because the tracker takes only string
        // values.
        return tracker.TrackAsync(eventName, new Dictionary<string, string>
        {
            ["task_type"] = taskType,
            ["client"] = client,
            ["cost"] = cost.ToString(),
            ["duration_ms"] = durationMs.ToString()
        }, cancellationToken);
    }

    public static Task TrackFailedAsync(
        IProductAnalyticsTracker tracker,
        string eventName,
        string taskType,
        string client,
        string errorCode,
        CancellationToken cancellationToken = default)
    {
        // A null errorCode is recorded as "unknown", so this property never carries null.
        return tracker.TrackAsync(eventName, new Dictionary<string, string>
        {
            ["task_type"] = taskType,
            ["client"] = client,
            ["error_code"] = errorCode ?? "unknown"
        }, cancellationToken);
    }

    public static Task TrackExportAsync(
        IProductAnalyticsTracker tracker,
        string taskType,
        string format,
        string client,
        CancellationToken cancellationToken = default)
    {
        // The event name is fixed whatever format is passed, and the format travels as its own
        // property.
        return tracker.TrackAsync("assistant_export_docx", new Dictionary<string, string>
        {
            ["task_type"] = taskType,
            ["format"] = format,
            ["client"] = client
        }, cancellationToken);
    }

    /// <summary>
    /// Upper bounds are inclusive: 15,000 gives "15k", 15,001 to 50,000 give "50k", and anything
    /// above that, however large, gives "100k". Zero and negative counts land in "15k".
    /// </summary>
    public static string GetCharBucket(int charCount)
    {
        if (charCount <= 15_000)
        {
            return "15k";
        }

        if (charCount <= 50_000)
        {
            return "50k";
        }

        return "100k";
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any code not listed, including null, reaches the
    /// discard arm and gets the generic failure message.
    /// </summary>
    public static string MapCommonError(string code)
    {
        return code switch
        {
            "insufficient_balance" => "Недостаточно баллов.",
            "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
            "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
            "parse_failed" => "Не удалось разобрать ответ ИИ. Попробуйте снова.",
            "assistant_disabled" => "AI-помощник временно недоступен.",
            "collection_not_found" => "Коллекция не найдена.",
            "thread_not_found" => "Диалог не найден.",
            "session_not_found" => "Сессия не найдена.",
            "invalid_input" => "Проверьте введённые данные.",
            "settlement_failed" =>
                "Генерация завершилась, но списание баллов не прошло. Обновите баланс и обратитесь в поддержку, если баллы не изменились.",
            "invalid_estimate" => "Не удалось рассчитать стоимость. Повторите оценку.",
            _ => "Не удалось выполнить задачу."
        };
    }

    /// <summary>
    /// Starts from client and copies extra over it key by key, so a key in extra wins over client.
    /// A null extra leaves only client.
    /// </summary>
    private static Dictionary<string, string> BuildProps(string client, IDictionary<string, string>? extra)
    {
        var properties = new Dictionary<string, string>
        {
            ["client"] = client
        };
        if (extra is not null)
        {
            foreach (var (key, value) in extra)
            {
                properties[key] = value;
            }
        }

        return properties;
    }
}

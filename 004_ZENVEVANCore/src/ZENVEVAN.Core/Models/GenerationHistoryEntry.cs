namespace ZENVEVAN.Core.Models;

/// <summary>
/// Запись локальной истории генераций, хранится в SQLite на машине пользователя.
/// Общего сервера для истории всех пользователей нет.
/// </summary>
public class GenerationHistoryEntry
{
    /// <summary>
    /// String fields default to empty, not null; Rating, WarningMessage and GenerationTier stay
    /// nullable.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Привязка к аккаунту Яндекс; записи без пользователя не отображаются.</summary>
    public string UserId { get; set; } = string.Empty;

    public string WorkType { get; set; } = string.Empty;

    public string Theme { get; set; } = string.Empty;

    public string Discipline { get; set; } = string.Empty;

    public string GeneratedText { get; set; } = string.Empty;

    public string RequestDetails { get; set; } = string.Empty;

    public string StudentName { get; set; } = string.Empty;

    public string TeacherName { get; set; } = string.Empty;

    /// <summary>
    /// Путь к файлу, в который сохранили результат. Если файл удалили, запись остается, но «Сохранить» будет недоступна.
    /// </summary>
    public string OutputPath { get; set; } = string.Empty;

    /// <summary>Стоимость генерации в балльных бонусах на момент сохранения записи.</summary>
    public int Cost { get; set; }

    /// <summary>
    /// No default: a new entry keeps DateTime.MinValue until the caller sets it.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Любое число; обычно 1…5.</summary>
    public int? Rating { get; set; }

    /// <summary>Предупреждение о результате (например, неполный объём).</summary>
    public string? WarningMessage { get; set; }

    /// <summary>Оплата генерации подтверждена: только такую запись можно открыть.</summary>
    public bool BillingSettled { get; set; }

    /// <summary>
    /// Defaults to true, so an entry built without this value shows the topic on the title page.
    /// </summary>
    public bool IncludeTopicOnTitlePage { get; set; } = true;

    /// <summary>Уровень генерации; null у записей предыдущей версии.</summary>
    public GenerationTier? GenerationTier { get; set; }
}

namespace ZENVEVAN.Core.Options;

/// <summary>
/// Лимиты локальной истории генераций (монетизация: больше дней — выше тариф).
/// </summary>
public class GenerationHistoryOptions
{
    /// <summary>
    /// Section key; RetentionDays falls back to DefaultRetentionDays (7) when the section omits it.
    /// </summary>
    public const string SectionName = "GenerationHistory";

    /// <summary>Срок хранения записей в SQLite и кеше истории (дни) по умолчанию.</summary>
    public const int DefaultRetentionDays = 7;

    /// <summary>Срок хранения записей в SQLite и кеше истории (дни).</summary>
    public int RetentionDays { get; set; } = DefaultRetentionDays;
}

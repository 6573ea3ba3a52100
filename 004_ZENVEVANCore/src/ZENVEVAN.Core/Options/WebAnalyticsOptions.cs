namespace ZENVEVAN.Core.Options;

/// <summary>Защита POST /api/analytics/events с сайта: подписанный одноразовый токен.</summary>
public sealed class WebAnalyticsOptions
{
    public const string SectionName = "WebAnalytics";

    /// <summary>Если пусто — белый список не проверяется (подходит только для локальной отладки).</summary>
    public string HmacSecret { get; set; } = string.Empty;

    /// <summary>
    /// 300 seconds, a five-minute token lifetime.
    /// </summary>
    public int TokenTtlSeconds { get; set; } = 300;

    /// <summary>Если true — запросы с UA сайта без валидного заголовка отклоняются.</summary>
    public bool RequireTokenForWebEvents { get; set; } = true;
}

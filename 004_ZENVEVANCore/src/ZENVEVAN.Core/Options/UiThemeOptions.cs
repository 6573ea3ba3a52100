namespace ZENVEVAN.Core.Options;

/// <summary>
/// Default start hour 20 exceeds end hour 7, so the window spans midnight.
/// </summary>
public sealed class UiThemeOptions
{
    /// <summary>Час (0–23) включения темного режима.</summary>
    public int DarkStartHour { get; set; } = 20;

    /// <summary>Час (0–23) выключения темного режима.</summary>
    public int DarkEndHour { get; set; } = 7;

    /// <summary>Минуты между проверками смены темы авто-времени.</summary>
    public int CheckIntervalMinutes { get; set; } = 1;
}

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Описание одной пользовательской сессии без секретов для отображения списка устройств.
/// </summary>
public sealed class UserSessionInfo
{
    public Guid Id { get; set; }

    /// <summary>
    /// A whitespace-only name also falls back to the neutral label in DisplayDeviceName.
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public DateTime? LastUsedAt { get; set; }

    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// true — текущая сессия на этом устройстве.
    /// </summary>
    public bool IsCurrent { get; set; }

    /// <summary>
    /// Отображаемое имя устройства; если DeviceName пуст,
    /// показывает нейтральное «Неизвестное устройство».
    /// </summary>
    public string DisplayDeviceName => !string.IsNullOrWhiteSpace(DeviceName)
        ? DeviceName
        : "Неизвестное устройство";

    /// <summary>
    /// Последняя активность; если LastUsedAt не задан, показывает дату создания.
    /// </summary>
    public string ActivityText => LastUsedAt.HasValue
        ? $"Последняя активность: {LastUsedAt.Value.ToLocalTime():g}"
        : $"Создана: {CreatedAt.ToLocalTime():g}";

    /// <summary>
    /// ToLocalTime treats Unspecified values as UTC, so stored times are expected in UTC. "g" is
    /// the current culture's short date and time pattern.
    /// </summary>
    public string ExpiresText => $"Действует до: {ExpiresAt.ToLocalTime():g}";

    /// <summary>
    /// Метка для текущей сессии.
    /// </summary>
    public string CurrentLabel => IsCurrent ? "Текущая сессия" : string.Empty;
}

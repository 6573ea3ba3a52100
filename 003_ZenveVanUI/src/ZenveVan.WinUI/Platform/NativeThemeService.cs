using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Тема окна: "Light", "Dark", "System" или "Auto" (тёмная с DarkStartHour до DarkEndHour, проверка каждые CheckIntervalMinutes).
/// Режим хранится в настройке "WinUIThemeMode" (прежнее имя "UiThemeMode"), по умолчанию "Light".
/// </summary>
public sealed class NativeThemeService : IDisposable
{
    private const string SettingKey = "WinUIThemeMode";
    private readonly WindowContext _window;
    private readonly ISettingsPersistence _settings;
    private readonly UiThemeOptions _options;
    private DispatcherQueueTimer? _timer;
    private string _mode;

    public NativeThemeService(WindowContext window, ISettingsPersistence settings, UiThemeOptions options)
    {
        _window = window;
        _settings = settings;
        _options = options;
        // The current key is read first, then the older "UiThemeMode". Any unknown or missing
        // value becomes "Light".
        _mode = Normalize(settings.Get<string?>(SettingKey, null) ?? settings.Get<string?>("UiThemeMode", null));
    }

    public string Label => _mode switch
    {
        "Dark" => "Сейчас: тёмная тема",
        "System" => "Сейчас: как в Windows",
        "Auto" => $"Сейчас: по времени (тёмная с {_options.DarkStartHour}:00 до {_options.DarkEndHour}:00)",
        _ => "Сейчас: светлая тема"
    };

    public async Task SetModeAsync(string mode)
    {
        _mode = Normalize(mode);
        // The theme is applied before saving, so the window changes even if saving fails.
        Apply();
        _settings.Set(SettingKey, _mode);
        await _settings.SaveAsync();
    }

    /// <summary>Применяет сохранённый режим к корню окна; вызывать после каждой смены Window.Content.</summary>
    public void Apply()
    {
        var root = _window.Root;
        // With no root yet, nothing is applied and no timer starts. Apply must run again once
        // Window.Content is set.
        if (root is null) return;
        root.RequestedTheme = _mode switch
        {
            "Dark" => ElementTheme.Dark,
            "System" => ElementTheme.Default,
            "Auto" => ThemeSchedule.IsDarkAt(DateTime.Now, _options.DarkStartHour, _options.DarkEndHour) ? ElementTheme.Dark : ElementTheme.Light,
            _ => ElementTheme.Light
        };
        // Leaving "Auto" stops the timer but keeps it for reuse.
        if (_mode != "Auto")
        {
            _timer?.Stop();
            return;
        }
        if (_timer is null)
        {
            // The timer is created once per service. Each Tick re-runs Apply, which reads the
            // clock again.
            _timer = root.DispatcherQueue.CreateTimer();
            _timer.Tick += (_, _) => Apply();
        }
        // The interval is at least one minute. For example, CheckIntervalMinutes of 0 or -5 gives
        // 1 minute.
        _timer.Interval = TimeSpan.FromMinutes(Math.Max(1, _options.CheckIntervalMinutes));
        if (!_timer.IsRunning) _timer.Start();
    }

    /// <summary>Контейнер сеанса освобождается при выходе: таймер режима "Auto" останавливается вместе с ним.</summary>
    public void Dispose() => _timer?.Stop();

    private static string Normalize(string? mode) =>
        mode is "Dark" or "System" or "Auto" ? mode : "Light";
}

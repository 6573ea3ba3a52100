/*
 * Runs an external updater found above the app's folder and turns its outcome into a status and
 * message that the UI reads through StatusChanged. ScheduleCheckOnStartup starts at most one
 * delayed background run per instance. CheckAndApplyUpdatesAsync can also be called directly, and
 * a one-slot semaphore makes overlapping calls return at once instead of queuing. A run that exits
 * with code zero counts as "installed" or "up to date" by comparing the app-* subfolders of the
 * updater's folder before and after the process. Every status change goes through Set, which
 * raises the event on the UI thread.
 */
using System.Diagnostics;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;

namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Обновления через установщик Squirrel: Update.exe из папки установки скачивает и ставит
/// новую версию с <see cref="UpdatesOptions.Url"/>. Без установки Squirrel (запуск из сборки)
/// обновлять нечего — статус прямо говорит об этом.
/// </summary>
public sealed class AutoUpdateService : IAutoUpdateService
{
    private readonly UpdatesOptions _options;
    /// <summary>
    /// One slot, taken with a zero timeout, so a second concurrent check is dropped rather than
    /// awaited.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>
    /// 0 until the first scheduling; set to 1 atomically so only one background run is ever
    /// scheduled per instance.
    /// </summary>
    private int _scheduled;

    public AutoUpdateService(UpdatesOptions options) => _options = options;

    public UpdateStatus CurrentStatus { get; private set; } = UpdateStatus.Idle;

    public string StatusMessage { get; private set; } = string.Empty;

    /// <summary>
    /// True while a run is in progress; this class sets Checking but never Downloading or
    /// Installing, so here it reflects Checking.
    /// </summary>
    public bool IsUpdateBusy => CurrentStatus is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Installing;

    public event EventHandler? StatusChanged;

    public void ScheduleCheckOnStartup()
    {
        // Interlocked.Exchange returns the previous value, so only the first call sees 0 and
        // proceeds; when updates are disabled the flag is left unset and a later call can still
        // schedule.
        if (!_options.Enabled || Interlocked.Exchange(ref _scheduled, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Negative delay settings are clamped to zero because Task.Delay rejects negative
            // spans.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.CheckDelaySeconds)));
            // The task is discarded, so failures are caught and logged here instead of going
            // unobserved.
            try { await CheckAndApplyUpdatesAsync(); }
            catch (Exception ex) { UpdateLog.Error("Фоновая проверка обновлений не удалась", ex); }
        });
    }

    public async Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Zero-timeout wait: if another check holds the semaphore, this call returns immediately
        // and leaves the status unchanged.
        if (!await _busy.WaitAsync(0, cancellationToken)) return;
        try
        {
            if (!_options.Enabled)
            {
                Set(UpdateStatus.Idle, "Обновления отключены в настройках.");
                return;
            }
            var updater = FindUpdateExe();
            if (updater is null)
            {
                Set(UpdateStatus.Idle, "Приложение запущено не из установки Squirrel: обновления недоступны.");
                UpdateLog.Info("Проверка обновлений пропущена: Update.exe не найден.");
                return;
            }
            Set(UpdateStatus.Checking, "Проверяем и загружаем обновления…");
            // Новая версия Squirrel ставится рядом, в папку app-x.y.z: по ней и видно, что обновление установлено.
            var installRoot = Path.GetDirectoryName(updater)!;
            // Snapshot of the existing version folders. Example: before {app-1.0.0}, after
            // {app-1.0.0, app-1.1.0}; Except leaves app-1.1.0, so the status becomes Restarting.
            var before = Directory.GetDirectories(installRoot, "app-*");
            UpdateLog.Info($"Update.exe --update={_options.Url}");
            // A null from Process.Start becomes an exception, so the catch below reports Failed.
            using var process = Process.Start(new ProcessStartInfo(updater, $"--update={_options.Url}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("Update.exe не запустился.");
            // Cancellation ends only the wait; the process is not killed here, and the
            // OperationCanceledException passes the catch filter without a Failed status.
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                Set(UpdateStatus.Failed, "Не удалось обновить приложение. Повторите позже.");
                UpdateLog.Warning($"Update.exe завершился с кодом {process.ExitCode}");
                return;
            }
            if (Directory.GetDirectories(installRoot, "app-*").Except(before).Any())
                Set(UpdateStatus.Restarting, "Обновление установлено: перезапустите приложение, чтобы перейти на новую версию.");
            else
                Set(UpdateStatus.UpToDate, "Установлена последняя версия.");
            UpdateLog.Info($"Проверка обновлений завершена: {CurrentStatus}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Set(UpdateStatus.Failed, "Не удалось проверить обновления. Повторите позже.");
            UpdateLog.Error("Ошибка обновления", ex);
            // Rethrown after the status is set, so callers and the startup wrapper still see the
            // error.
            throw;
        }
        finally { _busy.Release(); }
    }

    private void Set(UpdateStatus status, string message)
    {
        CurrentStatus = status;
        StatusMessage = message;
        // The status fields are written on the calling thread; only the event is marshaled, so
        // handlers should read CurrentStatus when they run.
        UiThread.BeginInvoke(() => StatusChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Update.exe лежит в папке установки Squirrel, на уровень выше папки версии app-x.y.z.</summary>
    private static string? FindUpdateExe()
    {
        // Walks from the base folder up to the root and returns the first Update.exe found; for
        // X\app-1.2.0 it checks X\app-1.2.0, then X.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var candidate = Path.Combine(folder.FullName, "Update.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}

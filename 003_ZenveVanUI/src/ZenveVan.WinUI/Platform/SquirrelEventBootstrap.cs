/*
 * Handles the Squirrel installer's lifecycle callbacks when the app starts. Install, update,
 * uninstall and every run are sent to handlers that log, flag a pending install analytics event,
 * and create, refresh or remove Start Menu and Desktop shortcuts. Shortcut work is skipped unless
 * an Update.exe is found in the base directory or any folder above it, so runs outside an install
 * leave shortcuts alone. Errors from event handling are caught and logged, never rethrown.
 */
using Squirrel;

namespace ZenveVan.WinUI.Platform;

internal static class SquirrelEventBootstrap
{
    /// <summary>
    /// Both creating and removing shortcuts use this executable name, so the two refer to the same
    /// target.
    /// </summary>
    private const string ExeName = "ZENVEVAN.UI.exe";

    public static void HandleStartupEvents()
    {
        try
        {
            // A missing Update.exe is logged as info by the first catch; any other exception is
            // logged as an error.
            SquirrelAwareApp.HandleEvents(
                onInitialInstall: OnInstall,
                onAppUpdate: OnUpdate,
                onAppObsoleted: OnObsolete,
                onAppUninstall: OnUninstall,
                onEveryRun: OnEveryRun);
        }
        catch (Exception exSquirrel) when (IsNonInstalledSquirrelOperation(exSquirrel))
        {
            UpdateLog.Info("Squirrel events пропущены: приложение запущено вне установки Squirrel.");
        }
        catch (Exception exSquirrel)
        {
            UpdateLog.Error("Ошибка обработки Squirrel events", exSquirrel);
        }
    }

    private static void OnInstall(SemanticVersion version, IAppTools tools)
    {
        UpdateLog.Info($"Squirrel install {version}");
        ZENVEVAN.Infrastructure.Services.StartupAnalyticsBootstrap.MarkPendingInstallEvent();
        // updateOnly is false here, so new shortcuts are created on first install.
        ConfigureShortcuts(tools, create: true, updateOnly: false);
    }

    private static void OnUpdate(SemanticVersion version, IAppTools tools)
    {
        UpdateLog.Info($"Squirrel updated {version}");
        // updateOnly true refreshes existing shortcuts only, so shortcuts the user deleted are not
        // brought back.
        ConfigureShortcuts(tools, create: true, updateOnly: true);
    }

    private static void OnObsolete(SemanticVersion version, IAppTools tools)
    {
        UpdateLog.Info($"Squirrel obsolete {version} — завершение устаревшей версии");
    }

    private static void OnUninstall(SemanticVersion version, IAppTools tools)
    {
        UpdateLog.Info($"Squirrel uninstall {version}");
        ConfigureShortcuts(tools, create: false, updateOnly: false);
    }

    private static void OnEveryRun(SemanticVersion version, IAppTools tools, bool firstRun)
    {
        tools.SetProcessAppUserModelId();
        if (firstRun)
        {
            UpdateLog.Info($"Первый запуск после установки, версия {version}");
            // The install event is marked both here and in OnInstall, so either path records it.
            ZENVEVAN.Infrastructure.Services.StartupAnalyticsBootstrap.MarkPendingInstallEvent();
        }

        if (!IsSquirrelInstalledApplication())
            return;

        ConfigureShortcuts(tools, create: true, updateOnly: true);
    }

    private static void ConfigureShortcuts(IAppTools tools, bool create, bool updateOnly)
    {
        // Guard for all callers, so shortcuts are only touched inside an installed layout.
        if (!IsSquirrelInstalledApplication())
            return;

        var location = ShortcutLocation.StartMenu | ShortcutLocation.Desktop;
        if (!create)
        {
            tools.RemoveShortcutsForExecutable(ExeName, location);
            return;
        }
        var iconPath = ResolveShortcutIconPath();
        if (iconPath == null)
            UpdateLog.Warning("Файл иконки для ярлыка не найден — ярлык может быть без иконки.");

        // A null iconPath is passed on unchanged after the warning.
        tools.CreateShortcutsForExecutable(ExeName, location, updateOnly, programArguments: null, iconPath);
    }

    private static bool IsSquirrelInstalledApplication()
    {
        try
        {
            // Walks upward from the base directory, so a layout like App\current\ finds Update.exe
            // in App.
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current != null)
            {
                if (File.Exists(System.IO.Path.Combine(current.FullName, "Update.exe")))
                    return true;

                current = current.Parent;
            }
        }
        catch
        {
            // Возможен dev-запуск вне Squirrel-папки.
        }

        return false;
    }

    private static bool IsNonInstalledSquirrelOperation(Exception ex)
    {
        // Matches on both the exception type and its message text, compared ignoring case.
        return ex is InvalidOperationException &&
               ex.Message.Contains("Update.exe was not found", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ResolveShortcutIconPath()
    {
        var baseDir = AppContext.BaseDirectory;
        // Checked in order; the first file that exists wins, so app.ico takes priority over
        // Assets\app-icon.ico.
        string[] candidates =
        [
            "app.ico",
            Path.Combine("Assets", "app-icon.ico")
        ];

        foreach (var rel in candidates)
        {
            var path = Path.Combine(baseDir, rel);
            if (File.Exists(path))
                return path;
        }

        return null;
    }
}

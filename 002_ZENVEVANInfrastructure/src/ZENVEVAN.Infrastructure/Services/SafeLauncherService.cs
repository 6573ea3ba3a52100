/*
 * Opens URLs and files through the operating system shell, but only after SafeLaunchGuard accepts
 * the input. Each of the three public methods follows the same steps: validate, log, then start
 * the process. Any rejection is thrown as InvalidOperationException.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Security;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class SafeLauncherService : ISafeLauncherService
{
    private readonly ILogger<SafeLauncherService> _logger;

    public SafeLauncherService(ILogger<SafeLauncherService> logger)
    {
        _logger = logger;
    }

    public void OpenUrl(string url)
    {
        // A rejected URL is logged with the guard's error and thrown as InvalidOperationException.
        // If the guard gave no error text, a generic message is used instead.
        if (!SafeLaunchGuard.TryValidateUrl(url, out var error))
        {
            _logger.LogWarning("Отклонён URL: {Url}. {Error}", url, error);
            throw new InvalidOperationException(error ?? "URL не разрешён.");
        }

        _logger.LogInformation("Открытие URL: {Url}", url);
        // UseShellExecute lets the shell choose the handler for the URL, such as the default
        // browser, instead of treating it as an executable path.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void OpenLocalFile(string filePath)
    {
        if (!SafeLaunchGuard.TryValidateLocalFile(filePath, out var resolvedPath, out var error))
        {
            _logger.LogWarning("Отклонён файл: {Path}. {Error}", filePath, error);
            throw new InvalidOperationException(error ?? "Файл не разрешён.");
        }

        _logger.LogInformation("Открытие файла: {Path}", resolvedPath);
        // The path launched is the one the guard resolved, not the raw argument. The
        // null-forgiving operator relies on the guard setting resolvedPath whenever validation
        // succeeds.
        Process.Start(new ProcessStartInfo(resolvedPath!) { UseShellExecute = true });
    }

    public void OpenUserFile(string filePath)
    {
        if (!SafeLaunchGuard.TryValidateUserFile(filePath, out var resolvedPath, out var error))
        {
            _logger.LogWarning("Отклонён пользовательский файл: {Path}. {Error}", filePath, error);
            throw new InvalidOperationException(error ?? "Файл не разрешён.");
        }

        _logger.LogInformation("Открытие пользовательского файла: {Path}", resolvedPath);
        // Same flow as OpenLocalFile, but the path is checked by the guard's user-file rule.
        Process.Start(new ProcessStartInfo(resolvedPath!) { UseShellExecute = true });
    }
}

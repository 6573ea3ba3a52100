/*
 * Writes two kinds of log lines through one shared appender: logger output goes into a daily file
 * and update messages into a single file. Each line also goes to the debugger output. File writes
 * are serialized with a process-wide lock, and IO or access errors are swallowed.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZenveVan.WinUI.Platform;

/// <summary>Журнал приложения: %LOCALAPPDATA%\ZENVEVAN\logs\app-ГГГГММДД.log и окно отладки.</summary>
public sealed class NativeLogProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

    public void Dispose() { }

    private sealed class FileLogger(string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; callers get null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug are dropped; None is excluded explicitly because it sorts above
        /// Critical.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            // The file name's date is read separately from the line's timestamp, so a line written
            // at midnight can carry the previous day's time in the next day's file.
            LogFiles.Append($"app-{DateTime.Now:yyyyMMdd}.log", line);
        }
    }
}

/// <summary>Журнал установки и обновлений (Squirrel): %LOCALAPPDATA%\ZENVEVAN\logs\update.log.</summary>
public static class UpdateLog
{
    public static void Info(string message) => Write("INFO", message);

    public static void Warning(string message) => Write("WARN", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private static void Write(string level, string message) =>
        LogFiles.Append("update.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
}

internal static class LogFiles
{
    /// <summary>
    /// One lock covers both files, so lines from different threads in this process do not
    /// interleave.
    /// </summary>
    private static readonly object Sync = new();

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN", "logs");

    public static void Append(string fileName, string line)
    {
        // Written before the file attempt, so the line is kept even when the file write fails.
        Debug.WriteLine(line);
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, fileName), line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Журнал не должен ронять приложение: остаётся вывод в отладчик.
        }
    }
}

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Единая точка открытия файлов/папок/URL — вместо прямого
/// <c>Process.Start</c> на каждом месте.
/// Правила по видам входа:
/// <list type="bullet">
/// <item><description><see cref="OpenUrl"/> — только схемы <c>https://</c>/<c>http://</c>/<c>mailto:</c>; никакой опасный путь/команда не попадает в API Windows.</description></item>
/// <item><description><see cref="OpenLocalFile"/> — только путь внутри <c>AppContext.BaseDirectory</c> (документация, справка и т.п.).</description></item>
/// <item><description><see cref="OpenUserFile"/> — пользовательский файл (история, результат генерации); sandbox-проверка отключена, false positive был бы вреднее.</description></item>
/// </list>
/// Любое нарушение правила — <see cref="System.Security.SecurityException"/>.
/// </summary>
public interface ISafeLauncherService
{
    void OpenUrl(string url);
    /// <summary>
    /// Paths outside AppContext.BaseDirectory are rejected. User documents go through OpenUserFile
    /// instead.
    /// </summary>
    void OpenLocalFile(string filePath);
    /// <summary>
    /// This method has no sandbox check, so pass only paths the user picked or the app itself
    /// produced.
    /// </summary>
    void OpenUserFile(string filePath);
}

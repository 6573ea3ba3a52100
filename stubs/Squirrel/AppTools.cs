// Stand-in for Clowd.Squirrel (not served here): app tools of a Squirrel install; no installer exists here, so they report "not installed".

namespace Squirrel;

[Flags]
public enum ShortcutLocation
{
    None = 0,
    StartMenu = 1 << 0,
    Desktop = 1 << 1,
    Startup = 1 << 2,
    AppRoot = 1 << 3,
    StartMenuRoot = 1 << 4
}

public interface IAppTools
{
    void SetProcessAppUserModelId();
    void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string? programArguments = null, string? icon = null);
    void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations);
}

// Без установщика здесь нет установки Squirrel: каждый инструмент сообщает "не установлено".
internal sealed class AppTools : IAppTools
{
    public void SetProcessAppUserModelId() => throw NotInstalled();

    public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string? programArguments = null, string? icon = null) =>
        throw NotInstalled();

    public void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations) => throw NotInstalled();

    private static InvalidOperationException NotInstalled() =>
        new("Update.exe was not found: the app is not installed by Squirrel.");
}

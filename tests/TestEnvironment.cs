using System.Runtime.CompilerServices;

namespace ZenveVan.Tests;

/// <summary>
/// Профиль пользователя для тестов: LocalApplicationData/ApplicationData (XDG_DATA_HOME/XDG_CONFIG_HOME на Linux)
/// указывают во временную папку, чтобы хранилища сервисов (токены, настройки, кэш) не трогали настоящий профиль.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing one root.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "zenvevan-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs at module load, before any test resolves a service, so stores see the redirected
    /// folders from the start.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("XDG_CACHE_HOME", "cache") })
        {
            var path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(variable, path);
        }
    }

    /// <summary>Новая пустая папка под файлы одного теста.</summary>
    public static string NewDirectory()
    {
        // A new GUID per call keeps tests apart.
        var path = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

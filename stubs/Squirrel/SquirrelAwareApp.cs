// Stand-in for Clowd.Squirrel (not served here): handles the --squirrel-* arguments an installer passes (hook, then exit) and otherwise runs the every-run hook with the app's assembly version.
using System.Reflection;

namespace Squirrel;

public delegate void SquirrelHook(SemanticVersion version, IAppTools tools);

public delegate void SquirrelRunHook(SemanticVersion version, IAppTools tools, bool firstRun);

public static class SquirrelAwareApp
{
    public static void HandleEvents(
        SquirrelHook? onInitialInstall = null,
        SquirrelHook? onAppUpdate = null,
        SquirrelHook? onAppObsoleted = null,
        SquirrelHook? onAppUninstall = null,
        SquirrelRunHook? onEveryRun = null,
        string[]? arguments = null)
    {
        var args = arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
        var tools = new AppTools();
        SquirrelHook none = (_, _) => { };
        var hook = args.Length < 2 ? null : args[0].ToLowerInvariant() switch
        {
            "--squirrel-install" => onInitialInstall ?? none,
            "--squirrel-updated" => onAppUpdate ?? none,
            "--squirrel-obsolete" => onAppObsoleted ?? none,
            "--squirrel-uninstall" => onAppUninstall ?? none,
            _ => null
        };
        if (hook != null)
        {
            // Как в Squirrel: событие установщика обрабатывается, и процесс сразу завершается.
            try
            {
                hook(SemanticVersion.Parse(args[1]), tools);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                Environment.Exit(-1);
            }
        }

        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        onEveryRun?.Invoke(new SemanticVersion(version.Major, version.Minor, Math.Max(version.Build, 0)), tools,
            args.Contains("--squirrel-firstrun", StringComparer.OrdinalIgnoreCase));
    }
}

/*
 * Checks two things on the desktop layer. Every route in the WinUI page registry must name a view
 * model that DesktopHost can resolve, and AsyncRelayCommand must refuse a second run while the
 * first is still pending.
 */
using System.Text.RegularExpressions;
using Xunit;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using static ZenveVan.Tests.Desktop.DesktopHost;

namespace ZenveVan.Tests.Desktop;

public class DesktopViewModelTests
{
    /// <summary>
    /// Контейнер, собранный как CompositionRoot (ValidateOnBuild), отдаёт view model каждого маршрута PageRegistry.Routes.
    /// PageRegistry живёт в WinUI-проекте, который здесь не загружается, поэтому таблица маршрутов читается из его исходника.
    /// </summary>
    [Fact]
    public void EveryRouteViewModelResolvesAsCompositionRootRegistersIt() => RoutesResolve();

    /// <summary>
    /// CallerFilePath bakes this source file's path in at compile time, and two levels up reaches
    /// the folder that holds the WinUI project. The test therefore only works where the sources are
    /// present at that path.
    /// </summary>
    private static void RoutesResolve([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));
        var registry = File.ReadAllText(Path.Combine(root, "003_ZenveVanUI/src/ZenveVan.WinUI/Views/PageRegistry.cs"));
        // Captures the route name and the view-model type name from entries written as
        // "[AppRoute.X] = (typeof(Y)". An entry formatted any other way is not matched and then
        // trips the count check.
        var routes = Regex.Matches(registry, @"\[AppRoute\.(\w+)\] = \(typeof\((\w+)\)").ToList();
        // Pins the number of matched routes, so a dropped entry or a format change is noticed.
        Assert.Equal(21, routes.Count);

        using var host = new DesktopHost("http://127.0.0.1:9");
        foreach (var route in routes)
        {
            // Single throws if no scanned view model, or more than one, has the captured name.
            var type = ViewModelTypes.Single(t => t.Name == route.Groups[2].Value);
            Assert.IsAssignableFrom(type, host.Services.GetService(type));
        }
    }

    [Fact]
    public async Task AsyncCommandRefusesReentranceWhileRunning()
    {
        var gate = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncRelayCommand(async () => { runs++; await gate.Task; });
        // The body increments runs and then waits on gate, so this first run stays in progress.
        var first = command.ExecuteAsync(null);
        Assert.False(command.CanExecute(null));
        // This second call, made while the command is busy, completes without entering the body;
        // runs is still 1 afterwards.
        await command.ExecuteAsync(null);
        gate.SetResult();
        await first;
        Assert.Equal(1, runs);
        Assert.True(command.CanExecute(null));
    }
}

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

using ZenveVan.WinUI.Platform;

namespace ZenveVan.WinUI;

/// <summary>Точка входа без XAML: события Squirrel, затем приложение WinUI.</summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        // Установка/обновление/удаление Squirrel обрабатываются до запуска окна.
        SquirrelEventBootstrap.HandleStartupEvents();
        // COM wrappers must be initialised before any WinUI object is created.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // Awaits in App and later code resume on the UI dispatcher thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}

using System.Text;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

using ZENVEVAN.Core;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;

using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.WinUI.Platform;
using ZenveVan.WinUI.Views;

namespace ZenveVan.WinUI;

/// <summary>
/// Приложение WinUI без XAML-файлов: ресурсы, конфигурация, окно, вход, оболочка и завершение работы.
/// Без App.xaml генерируемого поставщика типов нет, поэтому App сам отдаёт WinUI метаданные элементов управления
/// (XamlControlsResources, XamlReader, шаблоны с Expander).
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// Brush keys and palette colors are paired by index. Every theme must list at least
    /// BrushKeys.Length colors, or building resources throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] BrushKeys =
    [
        "ZalsaliaSurfaceBrush", "ZalsaliaBorderBrush", "ZalsaliaBackgroundBrush", "ZalsaliaElevatedBrush",
        "ZalsaliaTextBrush", "ZalsaliaSelectedBrush", "ZalsaliaMutedBrush", "ZalsaliaAccentBrush",
        "ZalsaliaSuccessBrush", "AccentFillColorDefaultBrush",
    ];

    private static readonly (string Theme, string[] Colors)[] Palette =
    [
        ("Light", ["#FFFFFF", "#E4DEEF", "#F6F4FB", "#FFFFFF", "#1B1530", "#EEE6FF", "#6B6680", "#6D28F5", "#15803D", "#6D28F5"]),
        ("Dark", ["#221D30", "#3A3450", "#15121D", "#2B253B", "#F3F0FA", "#3B2C66", "#A9A4BC", "#A47BFF", "#4ADE80", "#A47BFF"]),
    ];

    /// <summary>
    /// The styles use ThemeResource so they follow the Light/Dark brushes when the theme changes.
    /// </summary>
    private const string Styles =
        "<Style x:Key='ZalsaliaCardStyle' TargetType='Border'><Setter Property='Background' Value='{ThemeResource ZalsaliaSurfaceBrush}'/><Setter Property='BorderBrush' Value='{ThemeResource ZalsaliaBorderBrush}'/></Style>"
        + "<Style x:Key='ZalsaliaCanvasStyle' TargetType='ScrollViewer'><Setter Property='Background' Value='{ThemeResource ZalsaliaBackgroundBrush}'/></Style>"
        + "<Style x:Key='ZalsaliaMutedTextStyle' TargetType='TextBlock'><Setter Property='Foreground' Value='{ThemeResource ZalsaliaMutedBrush}'/></Style>"
        + "<Style x:Key='ZalsaliaPrimaryButtonStyle' TargetType='Button'><Setter Property='Background' Value='{ThemeResource ZalsaliaAccentBrush}'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderThickness' Value='0'/><Setter Property='CornerRadius' Value='12'/><Setter Property='Padding' Value='20,12'/><Setter Property='MinHeight' Value='48'/><Setter Property='FontWeight' Value='SemiBold'/></Style>"
        + "<Style x:Key='ZalsaliaLinkStyle' TargetType='Button'><Setter Property='Background' Value='Transparent'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Foreground' Value='{ThemeResource ZalsaliaAccentBrush}'/><Setter Property='Padding' Value='8,6'/><Setter Property='HorizontalContentAlignment' Value='Left'/></Style>";

    private readonly WindowContext _context = new();
    private readonly XamlControlsXamlMetaDataProvider _metadata;
    private IConfiguration _configuration = null!;
    private Window _window = null!;
    private Border _host = null!;
    private ServiceProvider _services = null!;
    private ILogger _logger = NullLogger.Instance;
    private Shell? _shell;

    public App()
    {
        // Runs before the provider is created and before any XAML type lookup goes through
        // GetXamlType.
        XamlControlsXamlMetaDataProvider.Initialize();
        _metadata = new XamlControlsXamlMetaDataProvider();
    }

    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Resources are set before any control is built so that styles and brushes resolve.
        Resources = CreateResources();
        // Environment variables are added last, so they override values from appsettings.json. The
        // file itself is optional.
        var configuration = _configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

        _window = new Window { Title = "Zalsalia" };
        var dispatcher = _window.DispatcherQueue;
        // UiThread posts work to this window's dispatcher. It must be configured before the
        // services that use it are created.
        UiThread.Configure(action => dispatcher.TryEnqueue(() => action()), () => dispatcher.HasThreadAccess);
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico");
        if (File.Exists(icon)) _window.AppWindow.SetIcon(icon);

        _host = new Border();
        var notice = new InfoBar
        {
            IsClosable = true, MaxWidth = 640, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        };
        // The InfoBar comes after the host in the grid, so it draws on top of the page content.
        var root = new Grid { Children = { _host, notice } };
        ZalsaliaDesign.Surface(root, _ => root.Background = ZalsaliaDesign.Token(root, "ZalsaliaBackgroundBrush"));
        _window.Content = root;

        _context.Window = _window;
        _context.Notification += (text, severity) =>
        {
            notice.Message = text;
            notice.Severity = severity;
            notice.IsOpen = true;
        };
        _window.Closed += OnClosed;

        // The container is built only after the window and the notification handler are on the
        // context.
        _services = CompositionRoot.Create(_context, configuration);
        _logger = Get<ILogger<App>>();
        _window.Activate();
        // Fire-and-forget: each startup step catches and logs its own exceptions.
        _ = StartAsync();
    }

    /// <summary>Ресурсы приложения: темы Light/Dark, стили Zalsalia и стандартные ресурсы WinUI.</summary>
    private static ResourceDictionary CreateResources()
    {
        var xaml = new StringBuilder("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><ResourceDictionary.ThemeDictionaries>");
        foreach (var (theme, colors) in Palette)
        {
            xaml.Append($"<ResourceDictionary x:Key='{theme}'>");
            for (var i = 0; i < BrushKeys.Length; i++)
            {
                xaml.Append($"<SolidColorBrush x:Key='{BrushKeys[i]}' Color='{colors[i]}'/>");
            }
            xaml.Append("</ResourceDictionary>");
        }
        xaml.Append("</ResourceDictionary.ThemeDictionaries>").Append(Styles).Append("</ResourceDictionary>");
        var resources = (ResourceDictionary)XamlReader.Load(xaml.ToString());
        // Placed first among the merged dictionaries, so any merged dictionary added later
        // overrides WinUI's defaults.
        resources.MergedDictionaries.Insert(0, new XamlControlsResources());
        return resources;
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Swallows a failure so one startup step cannot abort the rest. No warning is logged once the
    /// window is closing.
    /// </summary>
    private async Task Step(Func<Task> step, string name)
    {
        try
        {
            await step();
        }
        catch (Exception exception)
        {
            if (!_context.IsClosing) _logger.LogWarning(exception, "Шаг запуска «{Step}» не выполнен", name);
        }
    }

    private void SetContent(UIElement content)
    {
        // The new content is attached before the old one is disposed, so a disposed element is
        // never on screen.
        var previous = _host.Child;
        _host.Child = content;
        (previous as IDisposable)?.Dispose();
    }

    private static ProgressRing Busy() => new()
    {
        IsActive = true, Width = 56, Height = 56,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Вход: сохранённая сессия, иначе страница входа.</summary>
    private async Task StartAsync()
    {
        SetContent(Busy());
        await Step(() => Get<ISettingsPersistence>().LoadAsync(), "settings");
        Get<NativeThemeService>().Apply();
        var auth = Get<IAuthenticationService>();
        var restored = false;
        // Counts as restored only if both restore and validation succeed. Any exception leaves it
        // false, which shows the sign-in page.
        await Step(async () => restored = await auth.TryRestorePersistedSessionAsync() && await auth.ValidateCurrentUserAsync(), "session restore");
        if (_context.IsClosing) return;
        if (restored) await OpenShellAsync();
        else ShowSignIn();
    }

    private void ShowSignIn()
    {
        // AuthenticationPage.Dispose() освобождает свою модель, поэтому каждой странице входа — новая AuthViewModel.
        var model = ActivatorUtilities.CreateInstance<AuthViewModel>(_services);
        // These events may fire off the UI thread, so the work is queued on the window dispatcher.
        model.AuthenticationSuccess += () => _window.DispatcherQueue.TryEnqueue(() => _ = OpenShellAsync());
        model.CloseRequested += () => _window.DispatcherQueue.TryEnqueue(_window.Close);
        SetContent(new AuthenticationPage(model));
    }

    /// <summary>После входа: синхронизация с сервером, оболочка, первый запуск, аналитика и обновления.</summary>
    private async Task OpenShellAsync()
    {
        // Guards against opening the shell twice and against opening it after the window has
        // closed.
        if (_shell != null || _context.IsClosing) return;
        // Captured so the shell is not opened if a sign-out changed the session during the syncs
        // below.
        var session = _context.SessionGeneration;
        SetContent(Busy());
        // The three syncs run concurrently. Each failure is swallowed, so the shell opens even if
        // a sync fails.
        await Task.WhenAll(
            Step(() => Get<ILegalConsentService>().SyncFromServerAsync(), "legal consent"),
            Step(() => Get<ISubscriptionStateService>().SyncAfterLoginAsync(), "subscription"),
            Step(() => Get<IAssistantFeatureSyncService>().SyncFromServerAsync(), "assistant features"));
        if (_context.IsClosing || session != _context.SessionGeneration) return;

        var shell = _shell = new Shell(_services, EndSessionAsync);
        SetContent(shell);
        await shell.StartAsync();
        // A sign-out or close during shell start has replaced or cleared _shell, so the remaining
        // startup work is skipped.
        if (_shell != shell) return;
        _ = Step(() => StartupAnalyticsBootstrap.TrackStartupEventsAsync(Get<IProductAnalyticsTracker>(), "winui", CancellationToken.None), "startup analytics");
        Get<IAutoUpdateService>().ScheduleCheckOnStartup();
        await ShowFirstRunAsync(shell);
    }

    /// <summary>Обучение и выбор направления первого запуска (NativeStartupDialogs).</summary>
    private async Task ShowFirstRunAsync(Shell shell)
    {
        var dialogs = Get<NativeStartupDialogs>();
        var onboarding = Get<IOnboardingService>();
        await Step(async () =>
        {
            if (!await onboarding.ShouldShowAsync()) return;
            await dialogs.ShowOnboardingAsync(Get<OnboardingViewModel>());
            await onboarding.MarkCompletedAsync();
        }, "onboarding");

        var campaign = Get<ICampaignChoiceService>();
        await Step(async () =>
        {
            if (!await campaign.ShouldShowAsync()) return;
            var choice = Get<CampaignChoiceViewModel>();
            void Chosen(AppRoute route, string key)
            {
                // Analytics are not awaited, so navigation happens immediately.
                _ = Step(() => Get<IProductAnalyticsTracker>().TrackAsync(
                    ProductAnalyticsEvents.CampaignChoice,
                    new Dictionary<string, string> { ["choice"] = key, ["client"] = "winui" }), "campaign analytics");
                shell.Navigate(route);
            }
            choice.ChoiceCompleted += Chosen;
            try
            {
                await dialogs.ShowCampaignChoiceAsync(choice);
            }
            finally
            {
                // Unsubscribed so a later ChoiceCompleted on this model cannot navigate this
                // shell.
                choice.ChoiceCompleted -= Chosen;
            }
            // Marked completed only after the dialog closes without throwing.
            await campaign.MarkCompletedAsync();
        }, "campaign choice");
    }

    /// <summary>Конец сеанса (выход из AccountPage): фоновая работа, выход на сервере, страница входа.</summary>
    private async Task EndSessionAsync()
    {
        if (_shell is not { } shell) return;
        // Cleared first so a repeated call returns early and OpenShellAsync is allowed to run
        // again.
        _shell = null;
        _context.EndSession();
        await shell.StopAsync();
        var auth = Get<IAuthenticationService>();
        // Server logout runs before local logout so it still has the current credentials.
        await Step(() => Get<IAccountLifecycleClient>().ServerLogoutAsync(), "server logout");
        if (auth.IsAuthenticated) await Step(() => auth.LogoutAsync(), "logout");
        shell.Dispose();
        // When the window is closing, OnClosed disposes the container, so no new one is built.
        if (_context.IsClosing) return;
        // Модели страниц — синглтоны контейнера: следующему пользователю — новый контейнер, без данных прошлого сеанса.
        var previous = _services;
        _services = CompositionRoot.Create(_context, _configuration);
        _logger = Get<ILogger<App>>();
        // The old container is disposed only after its replacement is in place.
        await Step(() => previous.DisposeAsync().AsTask(), "dispose session services");
        await Step(() => Get<ISettingsPersistence>().LoadAsync(), "settings");
        Get<NativeThemeService>().Apply();
        ShowSignIn();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so pending startup steps stop continuing and logging.
        _context.IsClosing = true;
        ApplicationLifecycle.IsShuttingDown = true;
        var shell = _shell;
        _shell = null;
        shell?.Dispose();
        (_host.Child as IDisposable)?.Dispose();
        var services = _services;
        try
        {
            // Task.Run keeps the awaits off the UI thread that Wait blocks. The 10-second cap
            // keeps closing from hanging, and unfinished work is abandoned.
            Task.Run(async () =>
            {
                if (shell != null) await shell.StopAsync();
                // Temporary files older than one day are removed.
                await services.GetRequiredService<ITempFileManager>().CleanupOldFilesAsync(TimeSpan.FromDays(1));
                services.GetRequiredService<IHistoryLocalCacheCleanup>().CleanupExpiredFiles();
                await services.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(10));
        }
        catch (Exception exception)
        {
            System.Diagnostics.Debug.WriteLine($"Завершение работы: {exception}");
        }
    }
}

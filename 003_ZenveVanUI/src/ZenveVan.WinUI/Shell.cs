using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Moderation;
using ZENVEVAN.Infrastructure.Services;

using ZenveVan.Desktop.Helpers;
using ZenveVan.WinUI.Platform;
using ZenveVan.WinUI.Views;

namespace ZenveVan.WinUI;

/// <summary>
/// Оболочка сеанса: меню из <see cref="PageRegistry.Routes"/>, смена страниц, фоновая работа и уведомления.
/// Живёт от входа до выхода.
/// </summary>
internal sealed class Shell : UserControl, IDisposable
{
    private readonly IServiceProvider _services;
    private readonly PageRegistry _pages;
    private readonly NavigationView _menu;
    private readonly InfoBar _toast;
    private readonly Dictionary<AppRoute, NavigationViewItem> _items = [];
    private readonly IInAppToastService _toasts;
    private readonly ClientSessionNotifications _notifications;
    private readonly IModerationReplyNotificationTracker _replies;
    private readonly IAutoUpdateService _updates;
    private readonly AssistantNavigationState _assistant;
    private readonly ILogger<Shell> _logger;
    private readonly WindowContext _context;
    private DesktopPaymentReturnListener? _paymentReturn;
    private AppRoute? _route;
    private FrameworkElement? _page;
    private int _toastVersion;
    private bool _disposed;

    public Shell(IServiceProvider services, Func<Task> endSession)
    {
        _services = services;
        _toasts = services.GetRequiredService<IInAppToastService>();
        _notifications = services.GetRequiredService<ClientSessionNotifications>();
        _replies = services.GetRequiredService<IModerationReplyNotificationTracker>();
        _updates = services.GetRequiredService<IAutoUpdateService>();
        _assistant = services.GetRequiredService<AssistantNavigationState>();
        _logger = services.GetRequiredService<ILogger<Shell>>();
        _context = services.GetRequiredService<WindowContext>();
        _pages = new PageRegistry(services, Navigate, endSession);

        _menu = new NavigationView
        {
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsPaneOpen = services.GetRequiredService<ISettingsPersistence>().Get<bool?>("Shell.SidebarCollapsed") != true,
        };
        foreach (var (route, entry) in PageRegistry.Routes)
        {
            var item = new NavigationViewItem { Content = entry.Title, Icon = new FontIcon { Glyph = entry.Icon } };
            _items[route] = item;
            (route is AppRoute.Settings or AppRoute.Account ? _menu.FooterMenuItems : _menu.MenuItems).Add(item);
        }
        _menu.SelectionChanged += (_, e) =>
        {
            foreach (var (route, item) in _items)
            {
                // The route check prevents re-navigation when ShowAsync sets SelectedItem itself,
                // which also raises SelectionChanged.
                if (item == e.SelectedItemContainer && route != _route) Navigate(route);
            }
        };
        _toast = new InfoBar
        {
            IsClosable = true, MaxWidth = 440, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
        Content = new Grid { Children = { _menu, _toast } };

        _toasts.ToastRequested += OnToast;
        _replies.UnreadCountChanged += OnUnreadCountChanged;
        _updates.StatusChanged += OnUpdateStatusChanged;
        _assistant.NavigateRequested += Navigate;
    }

    /// <summary>Главная страница и фоновая работа сеанса.</summary>
    public async Task StartAsync()
    {
        // Home opens before background work starts.
        Navigate(AppRoute.Home);
        _services.GetRequiredService<SuggestionSyncBackgroundWorker>().Start();
        // The listener may be absent. StopAsync disposes only one that was stored.
        _paymentReturn = DesktopPaymentReturnListener.TryStart(_logger, 7891);
        // Проверки начислений и ответов модератора и хаб уведомлений на время сеанса.
        await _notifications.StartAsync();
        _services.GetRequiredService<ModeratorGrantNotificationWorker>().TriggerCheck(notifyPending: true);
        _services.GetRequiredService<ModeratorReplyNotificationWorker>().TriggerCheck(notifyPending: true);
    }

    /// <summary>Остановка фоновой работы сеанса. Рабочие циклы без входа ничего не делают и закрываются вместе с контейнером.</summary>
    public async Task StopAsync()
    {
        await _notifications.StopAsync();
        // The exchange ensures the listener is disposed once, even if StopAsync is called twice.
        if (Interlocked.Exchange(ref _paymentReturn, null) is { } listener)
        {
            await listener.DisposeAsync();
        }
    }

    /// <summary>
    /// Переход по маршруту (меню, страницы, ассистент). NewWork, BalanceRequest и Subscription со страницы HomePage —
    /// синонимы Generation и Ballot в AppRoute, поэтому открывают их экраны; маршруты без страницы пропускаются.
    /// </summary>
    public void Navigate(AppRoute route)
    {
        // Routes with no registered page, and any call after Dispose, are ignored. The work is
        // always deferred to the UI thread.
        if (!_disposed && PageRegistry.Routes.ContainsKey(route))
        {
            UiThread.BeginInvoke(() => _ = ShowAsync(route));
        }
    }

    private async Task ShowAsync(AppRoute route)
    {
        // Re-selecting the current route does not rebuild the page.
        if (_disposed || route == _route) return;
        // Captured so that failures caused by logout during activation are not reported.
        var session = _context.SessionGeneration;
        // _route is set before SelectedItem, so the SelectionChanged handler sees the same route
        // and does nothing.
        _route = route;
        _menu.SelectedItem = _items[route];
        (_page as IDisposable)?.Dispose();
        _page = null;
        _menu.Content = null;
        try
        {
            _page = _pages.Create(route);
            _menu.Content = _page;
            await _pages.ActivateAsync(route);
        }
        catch (Exception exception) when (!_disposed && session == _context.SessionGeneration)
        {
            _logger.LogError(exception, "Раздел {Route} не открыт", route);
            _context.Notify("Не удалось открыть раздел. Проверьте подключение и повторите попытку.", InfoBarSeverity.Error);
        }
        catch (Exception)
        {
        }
    }

    private void OnToast(object? sender, InAppToast toast) => UiThread.BeginInvoke(async () =>
    {
        if (_disposed) return;
        // Each toast gets a version number. When an older toast's delay ends, it leaves a newer
        // toast open; only the latest one closes its InfoBar.
        var version = ++_toastVersion;
        _toast.Title = toast.Title;
        _toast.Message = toast.Message;
        _toast.Severity = toast.Kind switch
        {
            InAppToastKind.Success => InfoBarSeverity.Success,
            InAppToastKind.Warning => InfoBarSeverity.Warning,
            InAppToastKind.Error => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational,
        };
        _toast.IsOpen = true;
        await Task.Delay(toast.Duration);
        if (version == _toastVersion) _toast.IsOpen = false;
    });

    private void OnUnreadCountChanged(object? sender, EventArgs e) => UiThread.BeginInvoke(() =>
    {
        var count = _replies.UnreadCount;
        // The badge is removed when the count is zero or below.
        if (!_disposed) _items[AppRoute.Support].InfoBadge = count > 0 ? new InfoBadge { Value = count } : null;
    });

    private void OnUpdateStatusChanged(object? sender, EventArgs e)
    {
        // Only download and restart messages are shown, and only when they have text.
        if (_updates.CurrentStatus is UpdateStatus.Downloading or UpdateStatus.Restarting && !string.IsNullOrWhiteSpace(_updates.StatusMessage))
        {
            _context.Notify(_updates.StatusMessage, InfoBarSeverity.Informational);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so callbacks still queued on the UI thread become no-ops. A
        // second Dispose does nothing.
        _disposed = true;
        _toasts.ToastRequested -= OnToast;
        _replies.UnreadCountChanged -= OnUnreadCountChanged;
        _updates.StatusChanged -= OnUpdateStatusChanged;
        _assistant.NavigateRequested -= Navigate;
        (_page as IDisposable)?.Dispose();
        _page = null;
        _menu.Content = null;
    }
}

/*
 * Builds and shows the window's modal dialogs: a generation status notice, a purchase picker for
 * ballot packages and subscription plans, and a legal consent prompt. Each public method hands its
 * work to WindowContext.OnUiAsync, so it runs on the UI thread and is cancelled when the session
 * generation changes or the window starts closing. A shared one-slot semaphore makes the three
 * dialogs queue, so at most one of them is built or shown at a time, and each releases it in a
 * finally block. Results come back as the chosen purchase, a consent bool, or a completed task for
 * the status notice.
 */
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZenveVan.WinUI.Views;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace ZenveVan.WinUI.Platform;

public sealed class NativeProductDialogs : IDesktopDialogs
{
    private readonly WindowContext _context;
    private readonly ILegalDocumentBrowser _legal;
    /// <summary>
    /// One slot shared by all three dialog methods, so a second request waits until the open dialog
    /// closes; WinUI allows only one ContentDialog open at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NativeProductDialogs(WindowContext context, ILegalDocumentBrowser legal)
    {
        _context = context;
        _legal = legal;
    }

    public Task ShowGenerationStatusAsync(GenerationCompletionStatus status)
    {
        // Captured before the hop to the UI thread, so a request that waited through an EndSession
        // is dropped instead of being shown to the next session.
        var generation = _context.SessionGeneration;
        return _context.OnUiAsync(async () =>
        {
            await _gate.WaitAsync();
            try
            {
                // Checked again after taking the gate, because the wait can span a session end or
                // a window close; the thrown OperationCanceledException makes OnUiAsync cancel the
                // returned task.
                _ = generation == _context.SessionGeneration && !_context.IsClosing
                    ? true
                    : throw new OperationCanceledException();
                var root = _context.Root ?? throw new InvalidOperationException("Window is unavailable");
                // A status dialog already open on this XamlRoot is not stacked with a second one;
                // the true here and below only fills OnUiAsync's generic result.
                if (GenerationStatusDialog.IsTrackingOpen(root.XamlRoot)) return true;
                await _context.ShowDialogAsync(GenerationStatusDialog.Create(root, status));
                return true;
            }
            finally { _gate.Release(); }
        });
    }

    /// <summary>
    /// Returns the package or plan whose button was clicked, or null when the dialog is closed
    /// without a choice. With subscriptionsOnly set, packages are ignored and only the
    /// subscriptions tab is offered.
    /// </summary>
    public Task<PurchaseSelection?> SelectPurchaseAsync(IEnumerable<BallotPurchasePackage> packages,
        IEnumerable<SubscriptionPlanDto> plans, BalanceUsageSummary usage, int balance, bool subscriptionsOnly = false)
        => _context.OnUiAsync(async () =>
        {
            await _gate.WaitAsync();
            try
            {
                // Written by the buy buttons' click handlers and read after the dialog closes; it
                // stays null if the close button is used.
                PurchaseSelection? selected = null;
                var body = FluentControls.Stack();
                body.HorizontalAlignment = HorizontalAlignment.Stretch;
                body.Background = new SolidColorBrush(Colors.Transparent);
                var currentBalance = BalanceDisplay.Create("BallotsBalance", null, false);
                currentBalance.DataContext = new { BallotsBalance = balance };
                body.Children.Add(currentBalance);
                body.Children.Add(ZalsaliaDesign.Text("Выберите пакет. Оплата откроется в защищённом окне платёжного сервиса.", 15, true));
                var scroll = new ScrollViewer
                {
                    Name = "PurchaseScrollViewer",
                    Content = body,
                    VerticalScrollMode = ScrollMode.Enabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollMode = ScrollMode.Disabled,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };
                // Scrolls the wheel by hand: each 120-unit notch moves 48 pixels, clamped to the
                // scrollable range. For example, delta -240 at offset 100 gives 100 + 2 × 48 =
                // 196. Horizontal wheels, zero deltas and content that can't scroll pass through
                // untouched; Handled stops the event from bubbling further.
                body.PointerWheelChanged += (_, args) =>
                {
                    var point = args.GetCurrentPoint(body);
                    if (point.Properties.IsHorizontalMouseWheel || point.Properties.MouseWheelDelta == 0
                        || scroll.ScrollableHeight <= 0) return;
                    var offset = Math.Clamp(scroll.VerticalOffset
                        - point.Properties.MouseWheelDelta / 120.0 * 48.0, 0, scroll.ScrollableHeight);
                    scroll.ChangeView(null, offset, null, true);
                    args.Handled = true;
                };
                var dialog = new ContentDialog { XamlRoot = _context.Root.XamlRoot,
                    Title = subscriptionsOnly ? "Подписки Zalsalia" : "Пополнение баланса", CloseButtonText = "Закрыть", Content = scroll };
                var root = _context.Root;
                // Width is at most 460 and at least 0, with 48 pixels kept free on each side;
                // height is at least 120, with 120 pixels kept free above and below. A 500 × 800
                // window gives width 404 and max height 560.
                void ApplyDialogSize()
                {
                    scroll.Width = Math.Max(0, Math.Min(460, root.ActualWidth - 2 * 48));
                    scroll.MaxHeight = Math.Max(120, root.ActualHeight - 2 * 120);
                }

                ApplyDialogSize();
                SizeChangedEventHandler onSizeChanged = (_, _) => ApplyDialogSize();
                // Keeps the size in step with the window while the dialog is open; the finally
                // around ShowDialogAsync detaches the handler.
                root.SizeChanged += onSizeChanged;
                var tabs = ZalsaliaDesign.Sections();
                tabs.HorizontalAlignment = HorizontalAlignment.Left;
                var categoryContent = new ContentControl
                {
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var points = FluentControls.Stack();
                var subscriptions = FluentControls.Stack();
                var pointsTab = new SelectorBarItem { Text = "Баллы" };
                var subscriptionsTab = new SelectorBarItem { Text = "Подписки" };
                // The empty collection skips all package cards in subscriptions-only mode; the
                // placeholder below is still added, but the points tab that would show it is not.
                foreach (var package in subscriptionsOnly ? [] : packages)
                {
                    var button = new Button { Content = $"Купить за {package.PriceRub:0.##} ₽", HorizontalAlignment = HorizontalAlignment.Stretch };
                    ZalsaliaDesign.Primary(button); button.MinHeight = 44;
                    // Records the package and hides the dialog, which completes ShowDialogAsync so
                    // the selection is returned.
                    button.Click += (_, _) => { selected = new PurchaseSelection(package, null); dialog.Hide(); };
                    points.Children.Add(FluentControls.Card(package.Title, ZalsaliaDesign.Row(ZalsaliaDesign.Text(package.Ballots.ToString(), 28, false, true), ZalsaliaDesign.Text("баллов", 15, true)), button));
                }
                if (points.Children.Count == 0)
                    points.Children.Add(ZalsaliaDesign.Text("Пакеты баллов сейчас недоступны.", 16, true));
                foreach (var plan in plans)
                {
                    var button = new Button { Content = $"Выбрать за {plan.PriceRub:0.##} ₽", HorizontalAlignment = HorizontalAlignment.Stretch };
                    ZalsaliaDesign.Primary(button);
                    // Same pattern as the package buttons, with the plan in the second slot of
                    // PurchaseSelection.
                    button.Click += (_, _) => { selected = new PurchaseSelection(null, plan); dialog.Hide(); };
                    var features = FluentControls.Stack();
                    foreach (var highlight in plan.Highlights) features.Children.Add(ZalsaliaDesign.Text(highlight, 15, true));
                    features.Children.Add(ZalsaliaDesign.Text($"Бонус каждый месяц: {plan.MonthlyBonusBallots} баллов", 15, true));
                    foreach (var feature in plan.Features)
                        features.Children.Add(ZalsaliaDesign.Text($"{feature.DisplayName}: {feature.MonthlyLimit} в месяц", 15, true));
                    subscriptions.Children.Add(FluentControls.Card(plan.DisplayName,
                        ZalsaliaDesign.Details("Возможности тарифа", features), button));
                }
                if (subscriptions.Children.Count == 0)
                    subscriptions.Children.Add(ZalsaliaDesign.Text("Тарифы сейчас недоступны.", 16, true));
                if (!subscriptionsOnly) tabs.Items.Add(pointsTab);
                tabs.Items.Add(subscriptionsTab);
                // Attached before SelectedItem is set below, so the initial selection also fills
                // categoryContent.
                tabs.SelectionChanged += (_, _) => categoryContent.Content =
                    ReferenceEquals(tabs.SelectedItem, pointsTab) ? points : subscriptions;
                tabs.SelectedItem = subscriptionsOnly ? subscriptionsTab : pointsTab;
                body.Children.Add(tabs);
                body.Children.Add(categoryContent);
                // The usage hints section is optional and appears only when a summary is passed.
                if (usage != null)
                {
                    var usageBody = FluentControls.Stack();
                    foreach (var item in usage.Packages) usageBody.Children.Add(ZalsaliaDesign.Text(item.UsageHint, 14, true));
                    body.Children.Add(ZalsaliaDesign.Details("На что хватит баллов", usageBody));
                }
                var offerLink = new HyperlinkButton { Content = "Условия оферты" };
                offerLink.Click += (_, _) => _legal.OpenOffer();
                var privacyLink = new HyperlinkButton { Content = "Политика ПДн" };
                privacyLink.Click += (_, _) => _legal.OpenPrivacy();
                body.Children.Add(ZalsaliaDesign.Text("Цена и доступность предложений определяются сервером. Зачисление — после подтверждения оплаты.", 14, true));
                body.Children.Add(FluentControls.Stack(offerLink, privacyLink));
                // The inner try makes sure the SizeChanged handler is removed even when showing
                // the dialog throws or is cancelled.
                try
                {
                    await _context.ShowDialogAsync(dialog);
                    return selected;
                }
                finally { root.SizeChanged -= onSizeChanged; }
            }
            finally { _gate.Release(); }
        });

    /// <summary>
    /// Resolves true only when both boxes are ticked and the primary button is pressed. Cancel,
    /// closing, or a dialog hidden by EndSession all give false.
    /// </summary>
    public Task<bool> ShowLegalAsync() => _context.OnUiAsync(async () =>
    {
        await _gate.WaitAsync();
        try
        {
        var offer = new CheckBox { Content = "Принимаю условия оферты" };
        var privacy = new CheckBox { Content = "Принимаю политику обработки персональных данных" };
        var offerButton = new Button { Content = "Прочитать оферту" };
        offerButton.Click += (_, _) => _legal.OpenOffer();
        var privacyButton = new Button { Content = "Прочитать политику" };
        privacyButton.Click += (_, _) => _legal.OpenPrivacy();
        var dialog = new ContentDialog
        {
            XamlRoot = _context.Root.XamlRoot,
            Title = "Условия использования Zalsalia",
            Content = FluentControls.Stack(offerButton, offer, privacyButton, privacy),
            PrimaryButtonText = "Принять и продолжить",
            CloseButtonText = "Отмена",
            IsPrimaryButtonEnabled = false
        };
        // Runs on every check and uncheck of either box, so the primary button is enabled exactly
        // while both are checked.
        void Update(object? sender, RoutedEventArgs args) => dialog.IsPrimaryButtonEnabled =
            offer.IsChecked == true && privacy.IsChecked == true;
        offer.Checked += Update; offer.Unchecked += Update;
        privacy.Checked += Update; privacy.Unchecked += Update;
        return await _context.ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        }
        finally { _gate.Release(); }
    });
}

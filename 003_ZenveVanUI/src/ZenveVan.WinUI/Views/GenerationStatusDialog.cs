/*
 * Builds the dialogs that report the outcome of a file generation. Create lays out a fixed summary
 * of a finished run: where it was saved, estimated pages, character and word counts, and warnings.
 * TrackingButton opens the live view from CreateTracking, which re-reads a shared status object
 * every 250 ms while its outcome is InProgress. Both views go through CreateShell, which wraps the
 * content in a vertically scrolling viewer sized from the host element. The static TrackingRoots
 * set allows one tracking dialog per XamlRoot at a time.
 */
using System;
using System.Linq;
using ZenveVan.Desktop.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZenveVan.WinUI.Views;

public static class GenerationStatusDialog
{/// <summary>
 /// Корни XAML с уже открытым диалогом статуса — защита от повторного показа.
 /// </summary>
    static readonly System.Collections.Generic.HashSet<XamlRoot> TrackingRoots = [];
/// <summary>
/// Severity and title depend only on RequiresUserReview, and the downloads block appears only when
/// DownloadedFilePath has non-whitespace text.
/// </summary>
public static ContentDialog Create(FrameworkElement root, GenerationCompletionStatus status)
    {
        var body = FluentControls.Stack();
        body.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        body.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = status.RequiresUserReview ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
            Title = status.RequiresUserReview ? "Проект подготовлен · требуется ваша проверка" : "Работа сгенерирована"
        });
        if (!string.IsNullOrWhiteSpace(status.DownloadedFilePath))
        {
            var savedMessage = ZalsaliaDesign.Text("Работа сохранена в папке «Загрузки».", 16, false, true);
            savedMessage.Name = "DownloadsSaveMessage";
            body.Children.Add(savedMessage);
            var path = ZalsaliaDesign.Text(status.DownloadedFilePath, 13, true);
            path.IsTextSelectionEnabled = true;
            body.Children.Add(path);
        }
        body.Children.Add(ZalsaliaDesign.Text("Условный объём текста", 15, true));
        // N1 gives one decimal in the current culture, so 12.34 estimated pages is shown as
        // roughly 12.3 pages.
        var pageCount = ZalsaliaDesign.Text($"≈ {status.EstimatedPages:N1} стр.", 30, false, true);
        pageCount.Name = "GeneratedPageCount";
        body.Children.Add(pageCount);
        body.Children.Add(ZalsaliaDesign.Text($"{status.CharacterCount:N0} символов в полученном тексте. Одна условная страница — 1 800 символов. Точное число страниц DOCX зависит от оформления и разбивки в Word.", 14, true));
        // When SavedDocxMetrics is present it takes precedence, and SavedDocxVolume is shown only
        // as a fallback, so at most one whole-document line appears.
        if (status.SavedDocxMetrics is { } exportedMetrics)
            body.Children.Add(ZalsaliaDesign.Text(
                $"Всего в DOCX, включая титул и литературу: {exportedMetrics.AllBodyText.Utf16Characters:N0} символов UTF-16, {exportedMetrics.AllBodyText.Words:N0} слов по локальному подсчёту.",
                14,
                true));
        else if (status.SavedDocxVolume is { } documentVolume)
            body.Children.Add(ZalsaliaDesign.Text(
                $"Во всём сохранённом DOCX, включая титул и таблицы: {documentVolume.WithSpaces:N0} символов с пробельными и {documentVolume.WithoutSpaces:N0} без пробельных.",
                14,
                true));
        // This check is separate from the if/else above, so when metrics exist both the whole-file
        // line and this main-text line are added.
        if (status.SavedDocxMetrics is { } metrics)
            body.Children.Add(ZalsaliaDesign.Text(
                $"Основной текст готового файла: {metrics.MainText.Utf16Characters:N0} символов UTF-16, {metrics.MainText.Words:N0} слов. Титул, содержание, литература и приложения исключены; заголовки и таблицы учтены.",
                14,
                true));
        body.Children.Add(ZalsaliaDesign.Text("Предупреждения", 18, false, true));
        // An empty warnings list still gets an explicit line, so the heading above is never left
        // with nothing under it.
        if (status.Warnings.Count == 0)
        {
            body.Children.Add(ZalsaliaDesign.Text("Предупреждений нет.", 15, true));
        }
        else
        {
            foreach (var warning in status.Warnings)
                body.Children.Add(ZalsaliaDesign.Text($"• {warning}", 15));
        }

        body.Children.Add(ZalsaliaDesign.Text("Работа доступна в предпросмотре. Закройте это окно, чтобы открыть или сохранить файл.", 14, true));
        return CreateShell(root, body, "К работе");
    }

    public static bool IsTrackingOpen(XamlRoot? root) =>
        root is not null && TrackingRoots.Contains(root);

    /// <summary>
    /// The current delegate is called on each click rather than once, so the button always opens
    /// the status the caller considers current at that moment.
    /// </summary>
    public static Button TrackingButton(
        FrameworkElement root,
        Func<ZENVEVAN.Infrastructure.Services.FileGenerationStatus?> current,
        System.Windows.Input.ICommand? cancel = null)
    {
        var button = new Button { Content = "Статус генерации" };
        button.Click += async (_, _) =>
        {
            var status = current();
            if (status is null) return;
            var xaml = root.XamlRoot;
            // HashSet.Add returns false if this XamlRoot is already tracked, so repeated clicks
            // while a dialog is open do nothing. A null XamlRoot means the element is not
            // attached, and nothing is shown.
            if (xaml is null || !TrackingRoots.Add(xaml)) return;
            button.IsEnabled = false;
            var dialog = CreateTracking(root, status, current, cancel);
            // Hiding the dialog when the root unloads lets ShowAsync finish, so the finally block
            // still releases the root and re-enables the button.
            RoutedEventHandler unloaded = (_, _) => dialog.Hide();
            root.Unloaded += unloaded;
            try
            {
                await dialog.ShowAsync();
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from ShowAsync is swallowed; the finally block
                // still undoes the tracking state.
                return;
            }
            finally
            {
                root.Unloaded -= unloaded;
                TrackingRoots.Remove(xaml);
                button.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// The status object is captured once and re-read on every refresh, so progress appears only if
    /// the producer updates that same instance. The cancel command is offered only while current()
    /// still returns this instance, which stops a dialog for an older run from cancelling a newer
    /// one.
    /// </summary>
    public static ContentDialog CreateTracking(FrameworkElement root, ZENVEVAN.Infrastructure.Services.FileGenerationStatus status, Func<ZENVEVAN.Infrastructure.Services.FileGenerationStatus?> current, System.Windows.Input.ICommand? cancel)
    {
        var indicator = new ProgressRing { Width = 28, Height = 28 };
        var details = ZalsaliaDesign.Text("", 15, true);
        details.IsTextSelectionEnabled = true;
        var heading = new InfoBar { IsOpen = true, IsClosable = false };
        var stop = new Button { Content = "Прервать ожидание" };
        stop.Click += (_, _) =>
        {
            if (ReferenceEquals(current(), status) && cancel?.CanExecute(null) == true)
                cancel.Execute(null);
        };
        var body = FluentControls.Stack(ZalsaliaDesign.Text(status.Title, 20, false, true), heading, indicator, details, stop);
        var dialog = CreateShell(root, body, "Закрыть");
        var timer = root.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        void Refresh()
        {
            var running = status.Outcome == ZENVEVAN.Infrastructure.Services.FileGenerationOutcome.InProgress;
            indicator.IsActive = running;
            indicator.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            stop.Visibility = running && ReferenceEquals(current(), status) && cancel?.CanExecute(null) == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            heading.Title = status.Stage;
            heading.Severity = status.Outcome switch
            {
                ZENVEVAN.Infrastructure.Services.FileGenerationOutcome.Completed => InfoBarSeverity.Success,
                ZENVEVAN.Infrastructure.Services.FileGenerationOutcome.Cancelled or ZENVEVAN.Infrastructure.Services.FileGenerationOutcome.StoppedByUser => InfoBarSeverity.Warning,
                ZENVEVAN.Infrastructure.Services.FileGenerationOutcome.Failed => InfoBarSeverity.Error,
                _ => InfoBarSeverity.Informational
            };
            // Elapsed seconds are truncated, so 75.9 s shows as 75. Blank Measurement or FilePath
            // lines are dropped, and each event follows as a bullet line.
            details.Text = string.Join("\n", new[] { $"Время выполнения: {(int)status.Elapsed.TotalSeconds} с", status.Measurement, status.FilePath }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Concat(status.Events.Select(x => "• " + x)));
            // Once the outcome leaves InProgress, polling stops and the last state stays on
            // screen.
            if (!running) timer.Stop();
        }
        timer.Tick += (_, _) => Refresh();
        // If the run already finished before opening, Refresh stops the timer right after it
        // starts.
        dialog.Opened += (_, _) => { timer.Start(); Refresh(); };
        dialog.Closed += (_, _) => timer.Stop();
        // This first refresh fills the content before the dialog is shown.
        Refresh();
        return dialog;
    }

    static ContentDialog CreateShell(FrameworkElement root, StackPanel body, string closeLabel)
    {
        var scroll = new ScrollViewer
        {
            Name = "GenerationStatusScrollViewer",
            Content = body,
            VerticalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        body.PointerWheelChanged += (_, e) =>
        {
            var properties = e.GetCurrentPoint(body).Properties;
            // Horizontal wheels, zero deltas and content that already fits are left unhandled, so
            // they bubble up as usual.
            if (properties.IsHorizontalMouseWheel || properties.MouseWheelDelta == 0 || scroll.ScrollableHeight <= 0)
                return;

            scroll.ChangeView(
                null,
                Math.Clamp(scroll.VerticalOffset - properties.MouseWheelDelta / 120.0 * 48.0, 0, scroll.ScrollableHeight),
                null,
                true);
            // The event is marked handled so the wheel input does not also reach parent elements.
            e.Handled = true;
        };

        void ApplyBounds()
        {
            // Width is the root width minus 96, capped at 480 and never negative: a 1000-wide root
            // gives 480, 400 gives 304 and 50 gives 0. MaxHeight is the root height minus 220 but
            // at least 120: 800 gives 580, 300 gives 120.
            scroll.Width = Math.Max(0, Math.Min(480, root.ActualWidth - 96));
            scroll.MaxHeight = Math.Max(120, root.ActualHeight - 220);
        }

        SizeChangedEventHandler sizeChanged = (_, _) => ApplyBounds();
        // RequestedTheme copies the root's actual theme so the dialog matches the surrounding UI.
        var dialog = new ContentDialog
        {
            Title = "Статус генерации",
            XamlRoot = root.XamlRoot,
            Content = scroll,
            RequestedTheme = root.ActualTheme,
            CloseButtonText = closeLabel,
            DefaultButton = ContentDialogButton.Close
        };
        dialog.Opened += (_, _) =>
        {
            ApplyBounds();
            // SizeChanged is subscribed only while the dialog is open and removed on Closed, so a
            // closed dialog stops resizing and is not kept referenced by root.
            root.SizeChanged += sizeChanged;
        };
        dialog.Closed += (_, _) => root.SizeChanged -= sizeChanged;
        // Sizing once at construction gives the viewer bounds before the first Opened event.
        ApplyBounds();
        return dialog;
    }
}

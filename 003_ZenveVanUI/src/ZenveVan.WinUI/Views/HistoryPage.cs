/*
 * Builds a three-tab history screen over one hub view model: generated works, assistant sessions,
 * and a combined search. Every work action except reuse first calls HydrateSelectedAsync. It loads
 * the full entry from the repository when the list item has no text, and it refuses entries whose
 * billing is unsettled. It also drops the result if the row changed or the page was disposed
 * meanwhile. One InfoBar reports loading, failure and expiry, and Dispose cancels the shared token
 * so pending lookups stop with the page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenveVan.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Data;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.WinUI.Views;

#pragma warning disable CA1416
public sealed class HistoryPage : UserControl, IDisposable
{
    /// <summary>
    /// Kept as a field only so Dispose can detach its DataContext.
    /// </summary>
    private readonly FrameworkElement _assistant;
    // Cancelled when this page is removed from navigation. Backend lookups
    // must never outlive the screen that requested them.
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// A null reuse callback leaves the reuse button permanently disabled. A null repository means
    /// any entry without stored text cannot be loaded and is reported as unavailable. retentionDays
    /// is only passed to GenerationHistoryListItem.FromEntry when rebuilding a hydrated item.
    /// </summary>
    public HistoryPage(HistoryHubViewModel model, Func<ZENVEVAN.Core.Models.GenerationHistoryEntry, Task>? reuse = null, IHistoryReadRepository? repository = null, int retentionDays = ZENVEVAN.Core.Options.GenerationHistoryOptions.DefaultRetentionDays)
    {
        DataContext = model;
        // The string paths resolve against the DataContext that workView sets further down, so
        // they address WorksHistory members, not the hub model.
        var list = FluentControls.List("FilteredEntries", "SelectedEntry");
        list.MaxHeight = 740; list.MinHeight = 220;
        // Each row is a list item wrapping Entry, which is why theme, type and discipline go
        // through Entry while ExpiresAtLabel is read from the item itself.
        list.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid Padding='4,16' ColumnSpacing='16'><Grid.ColumnDefinitions><ColumnDefinition Width='46'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><Border Width='44' Height='50' Background='#F0E9FF' CornerRadius='12'><FontIcon Glyph='&#xE8A5;' Foreground='#7625FF'/></Border><StackPanel Grid.Column='1' Spacing='7'><TextBlock Text='{Binding Entry.Theme}' FontSize='16' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding Entry.WorkType}' FontSize='14' Foreground='{ThemeResource ZalsaliaMutedBrush}'/><TextBlock Text='{Binding Entry.Discipline}' FontSize='14' Foreground='{ThemeResource ZalsaliaMutedBrush}'/><TextBlock Text='{Binding ExpiresAtLabel}' FontSize='13' Foreground='{ThemeResource ZalsaliaMutedBrush}'/></StackPanel></Grid></DataTemplate>");
        // Picks the first row only when nothing is selected yet, so a selection kept in the view
        // model survives returning to the page.
        list.Loaded += (_, _) => { if (model.WorksHistory.SelectedEntry is null && list.Items.Count > 0) list.SelectedIndex = 0; };

        var filterTags = FluentControls.List("AvailableTags");
        filterTags.MaxHeight = 150;
        var entryTags = FluentControls.List("SelectedEntry.Tags");
        entryTags.MaxHeight = 150;
        // Both links pass whatever row is currently picked in their tag list, which is null when
        // none is picked; the command decides what that means.
        var apply = ZalsaliaDesign.Link("Применить метку", () => model.WorksHistory.SetTagFilterCommand.Execute(filterTags.SelectedItem));
        var remove = ZalsaliaDesign.Link("Удалить выбранную метку", () => model.WorksHistory.RemoveTagCommand.Execute(entryTags.SelectedItem));
        var tagsPanel = ZalsaliaDesign.Details("Метки и фильтры", FluentControls.Stack(FluentControls.Read("ActiveTagFilterLabel", 15), filterTags, apply, FluentControls.Action("Все метки", "ClearTagFilterCommand"), FluentControls.Input("Новая метка", "NewTagText"), FluentControls.Action("Добавить метку", "AddTagCommand"), entryTags, remove));
        var historyPanel = FluentControls.Stack(FluentControls.Input("Поиск по работам, предметам и темам", "SearchQuery"), FluentControls.Action("Обновить историю", "RefreshHistoryCommand"), FluentControls.Read("StatusMessage", 15), FluentControls.Card("Все работы", list), tagsPanel, FluentControls.Read("RetentionHint", 15));

        var text = FluentControls.Input("Текст работы", "SelectedEntry.Entry.GeneratedText", true, true);
        text.MinHeight = 360;
        var openStatus = new InfoBar { IsOpen = false, IsClosable = true };

        // Returns null in four cases: no selection, cancellation, a selection that changed during
        // the await, or any failure. Callers therefore treat null as "do nothing". A non-null
        // result is a fresh list item built from the loaded entry, not the row in the list.
        async Task<ZENVEVAN.Core.Models.GenerationHistoryListItem?> HydrateSelectedAsync()
        {
            // Captured before any await so the reference check below can detect that the user
            // moved to another row.
            var selected = model.WorksHistory.SelectedEntry;
            if (selected is null) return null;
            openStatus.Message = "Загружаем работу…"; openStatus.Severity = InfoBarSeverity.Informational; openStatus.IsOpen = true;
            try
            {
                // A missing text means the selected item must be loaded before any user action.
                var loaded = !string.IsNullOrWhiteSpace(selected.Entry.GeneratedText)
                    ? selected.Entry
                    : repository is null ? null : await repository.GetByIdAsync(selected.Entry.Id, _lifetime.Token);
                // A slow detail request may finish after the user selects another row.
                // Never attach a newly loaded locked entry to the old card/action.
                if (_lifetime.IsCancellationRequested || !ReferenceEquals(model.WorksHistory.SelectedEntry, selected)) return null;
                // An entry whose billing is not settled is treated as unavailable.
                if (loaded is null || !loaded.BillingSettled) throw new InvalidOperationException("History entry unavailable");
                // The status bar is closed only on success; on failure it stays open with the
                // warning set below.
                openStatus.IsOpen = false;
                return ZENVEVAN.Core.Models.GenerationHistoryListItem.FromEntry(loaded, retentionDays);
            }
            catch (OperationCanceledException) { return null; }
            catch
            {
                // After Dispose the controls belong to a page that is gone, so the warning is
                // skipped.
                if (!_lifetime.IsCancellationRequested)
                {
                    openStatus.Message = "Не удалось загрузить работу. Проверьте подключение и срок хранения.";
                    openStatus.Severity = InfoBarSeverity.Warning;
                }
                return null;
            }
        }

        var document = ZalsaliaDesign.Details("Просмотреть работу", text);
        // Text is shown only when the hydrated item allows download. A hydrated but expired item
        // clears the text and shows the expiry warning. A null result leaves the text and status
        // untouched.
        document.Expanding += async (_, _) =>
        {
            var selected = await HydrateSelectedAsync();
            if (selected?.CanDownload == true) text.Text = selected.Entry.GeneratedText;
            else if (selected is not null) { text.Text = ""; openStatus.Message = "Срок хранения работы истёк."; openStatus.Severity = InfoBarSeverity.Warning; openStatus.IsOpen = true; }
        };
        // Switching rows collapses the viewer and shows only the text the list item already
        // carries, which may be empty until the viewer is expanded and hydration runs.
        list.SelectionChanged += (_, _) => { document.IsExpanded = false; openStatus.IsOpen = false; text.Text = model.WorksHistory.SelectedEntry?.Entry.GeneratedText ?? ""; };
        // Opening only expands the viewer; loading happens in the Expanding handler.
        var open = ZalsaliaDesign.Link("Открыть работу", () => document.IsExpanded = true);
        ZalsaliaDesign.Primary(open);
        BindSelection(open);
        // Download commands receive the hydrated item, not SelectedEntry, so they always see the
        // full text. Assigning IsEnabled = false replaces the selection binding with a local
        // value, so the finally block rebinds it; that is skipped after Dispose. A refused command
        // expands the viewer, which runs its own hydration and message.
        Button WorkAction(string label, System.Windows.Input.ICommand command)
        {
            var button = new Button { Content = label };
            BindSelection(button);
            button.Click += async (_, _) => { button.IsEnabled = false; try { var selected = await HydrateSelectedAsync(); if (selected is not null && command.CanExecute(selected)) command.Execute(selected); else if (selected is not null) { openStatus.Message = "Срок хранения истёк или текст работы недоступен."; openStatus.Severity = InfoBarSeverity.Warning; openStatus.IsOpen = true; document.IsExpanded = true; } } finally { if (!_lifetime.IsCancellationRequested) BindSelection(button); } };
            return button;
        }
        // Reuse hands over the selected entry as listed, without hydration, since it only needs
        // the parameters and not the text.
        var reuseButton = ZalsaliaDesign.Link("Использовать параметры →", async () => { if (model.WorksHistory.SelectedEntry is { } selected && reuse is not null) await reuse(selected.Entry); });
        reuseButton.IsEnabled = reuse is not null;
        if (reuse is not null) BindSelection(reuseButton);
        ToolTipService.SetToolTip(reuseButton, "Перенести тип работы, тему, дисциплину, имя и уровень в форму. Генерация не запускается автоматически.");

        // Every path here resolves against WorksHistory through workView's DataContext; the delete
        // action is pointed at SelectedEntry as its source.
        var details = FluentControls.Card("Выбранная работа", FluentControls.Read("SelectedEntry.Entry.WorkType", 15), FluentControls.Read("SelectedEntry.Entry.Theme", 24), FluentControls.Read("SelectedEntry.Entry.Discipline", 17), FluentControls.Read("SelectedEntry.Entry.Timestamp", 15), FluentControls.Read("SelectedEntry.TierLabel", 15), FluentControls.Read("SelectedEntry.ExpiresAtLabel", 15), openStatus, open, WorkAction("Сохранить DOCX", model.WorksHistory.DownloadDocxCommand), GenerationStatusDialog.TrackingButton(this, () => model.WorksHistory.FileStatus), ZalsaliaDesign.Details("Другие форматы", FluentControls.Stack(WorkAction("Сохранить PDF", model.WorksHistory.DownloadPdfCommand), WorkAction("Сохранить Markdown", model.WorksHistory.DownloadMarkdownCommand))), reuseButton, document, ZalsaliaDesign.Details("Управление работой", FluentControls.Action("Удалить работу", "DeleteEntryCommand", source: "SelectedEntry")));
        var workView = ZalsaliaDesign.Columns(historyPanel, details, 940, 1.35);
        workView.DataContext = model.WorksHistory; // Exposes SelectedEntry and DeleteEntryCommand to the action buttons.

        // The assistant tab shares nothing with the works tab; its bindings resolve against
        // AssistantHistory, set just below.
        var sessions = FluentControls.List("FilteredSessions", "SelectedSession");
        sessions.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='8,14'><TextBlock Text='{Binding Title}' FontWeight='SemiBold' FontSize='17' TextWrapping='Wrap'/><TextBlock Text='{Binding CreatedAt}' FontSize='14' Foreground='{ThemeResource ZalsaliaMutedBrush}'/></StackPanel></DataTemplate>");
        _assistant = FluentControls.Stack(FluentControls.Input("Поиск", "SearchQuery"), FluentControls.Action("Обновить", "RefreshCommand"), FluentControls.Card("Учебные инструменты", sessions, FluentControls.Action("Открыть раздел", "OpenSessionCommand", true), FluentControls.Action("Удалить выбранный результат", "DeleteSessionCommand")));
        _assistant.DataContext = model.AssistantHistory;

        // Bound to the hub model itself, so its paths are prefixed with WorksHistory or
        // AssistantHistory, and its SearchQuery is the hub's own property rather than either
        // child's.
        var search = FluentControls.Stack(FluentControls.Input("Поиск по работам и инструментам", "SearchQuery"), FluentControls.Card("Работы", FluentControls.List("WorksHistory.FilteredEntries", "WorksHistory.SelectedEntry", "Entry.Theme"), FluentControls.Action("Сохранить DOCX", "WorksHistory.DownloadDocxCommand", false, "WorksHistory.SelectedEntry")), FluentControls.Card("Учебные инструменты", FluentControls.List("AssistantHistory.FilteredSessions", "AssistantHistory.SelectedSession", "Title"), FluentControls.Action("Открыть раздел", "AssistantHistory.OpenSessionCommand", false)));
        search.DataContext = model;

        var tabs = new SelectorBar();
        tabs.Resources["SelectorBarItemPillFill"] = FluentControls.Brand;
        var work = new SelectorBarItem { Text = "Работы" }; var assistantTab = new SelectorBarItem { Text = "Учебные инструменты" }; var searchTab = new SelectorBarItem { Text = "Поиск" };
        tabs.Items.Add(work); tabs.Items.Add(assistantTab); tabs.Items.Add(searchTab);
        var section = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Any item other than the assistant and search tabs maps to Works. The model is updated
        // before the content is swapped, so SelectedTab remembers the tab for the next time the
        // page is built.
        tabs.SelectionChanged += (_, _) => { model.SelectedTab = tabs.SelectedItem == assistantTab ? HistoryHubTab.Assistant : tabs.SelectedItem == searchTab ? HistoryHubTab.Search : HistoryHubTab.Works; section.Content = model.SelectedTab switch { HistoryHubTab.Assistant => _assistant, HistoryHubTab.Search => search, _ => workView }; };
        // Restores the tab stored in the model; the handler is attached before this assignment so
        // the matching content is placed into section through it.
        tabs.SelectedItem = model.SelectedTab switch { HistoryHubTab.Assistant => assistantTab, HistoryHubTab.Search => searchTab, _ => work };

        Content = ZalsaliaDesign.Canvas(ZalsaliaDesign.Heading("История работ", "Здесь хранятся ваши результаты. Открывайте, скачивайте и используйте параметры для новой работы.", "История и результаты"), tabs, section);
    }

    /// <summary>
    /// Must be called when the page leaves navigation; until then, lookups started by this page
    /// keep running with a live token.
    /// </summary>
    public void Dispose()
    {
        // Cancellation must happen synchronously during navigation. Queued async
        // continuation code may otherwise still inspect a stale SelectedEntry.
        _lifetime.Cancel();
        _lifetime.Dispose();
        // Detaches the assistant view from AssistantHistory so its bindings stop tracking that
        // model.
        _assistant.DataContext = null;
    }

    /// <summary>
    /// The binding has no source, so it reads SelectedEntry from the button's inherited
    /// DataContext, WorksHistory for every button in the details card. The button is enabled
    /// exactly while an entry is selected.
    /// </summary>
    private static void BindSelection(Button button) => button.SetBinding(Control.IsEnabledProperty, new Binding { Path = new PropertyPath("SelectedEntry"), Converter = new SelectionExistsConverter() });

}

/// <summary>
/// One-way converter: a non-null value becomes true and null becomes false; converting back always
/// throws NotSupportedException.
/// </summary>
internal sealed class SelectionExistsConverter : Microsoft.UI.Xaml.Data.IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, string language) => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, string language) => throw new NotSupportedException();
}
#pragma warning restore CA1416

/*
 * Shows a review of generated text as a WinUI control and lets the user act on each review issue
 * through dialogs. Each time the view model changes, it rebuilds the whole body: status,
 * open-issue summary, issues grouped by section in an expander, and the generated text split into
 * preview blocks. In those blocks, hidden parts become placeholder cards, pipe tables become
 * grids, and text covered by an issue is highlighted and clickable. Clicking an issue, a highlight
 * or a menu item runs ShowIssueAsync, which loops through dialogs and hands the chosen action to
 * the view model. _dialogOpen, _drafts, _visibleBlocks and _historyExpanded carry state across
 * these rebuilds and dialog rounds, and Dispose detaches from the view model.
 */
using System.ComponentModel;
using System.Text;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Formatting;
using ZENVEVAN.Core.Services;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace ZenveVan.WinUI.Views;

public sealed class GenerationReviewPreview : UserControl, IDisposable
{
    private readonly GenerationViewModel _vm;
    private readonly StackPanel _body = FluentControls.Stack();
    /// <summary>
    /// Replacement text typed for each issue id, kept so it comes back when the replace dialog is
    /// reopened for that issue.
    /// </summary>
    private readonly Dictionary<Guid, string> _drafts = [];
    /// <summary>
    /// Re-entry guard: while one issue dialog chain is running, further ShowIssueAsync calls return
    /// at once.
    /// </summary>
    private bool _dialogOpen;
    private bool _disposed;
    /// <summary>
    /// Most recent dialog built by Shell, hidden on Unloaded and on Dispose.
    /// </summary>
    private ContentDialog? _shownDialog;
    /// <summary>
    /// Cap on how many preview blocks Render builds; the paging button raises it by 500, and
    /// nothing in this class resets it.
    /// </summary>
    private int _visibleBlocks = 500;
    /// <summary>
    /// Render recreates the expander each time, so its open or closed state is stored here and
    /// restored.
    /// </summary>
    private bool _historyExpanded;

    public GenerationReviewPreview(GenerationViewModel vm)
    {
        _vm = vm;
        Content = _body;
        // Dispose must run to remove this handler, or the view model keeps the control alive.
        vm.PropertyChanged += Changed;
        // Theme-dependent brushes from MaskedBlock and Highlight are fixed when built, so a theme
        // change needs a full rebuild.
        ActualThemeChanged += (_, _) => Render();
        Unloaded += (_, _) => _shownDialog?.Hide();
        Render();
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties trigger a rebuild; any other property change is ignored.
        if (e.PropertyName is nameof(GenerationViewModel.Review)
            or nameof(GenerationViewModel.GeneratedText)
            or nameof(GenerationViewModel.ReviewStatus)
            or nameof(GenerationViewModel.ReviewBusy)
            or nameof(GenerationViewModel.IsGenerating)) Render();
    }

    /// <summary>
    /// IsEnabled is read once, when the button is created. Body buttons refresh because Render
    /// reruns on ReviewBusy and IsGenerating, but buttons inside an open dialog keep their initial
    /// state.
    /// </summary>
    private Button Button(string text, Action click)
    {
        Button? b = null;
        b = new Button { Content = ZalsaliaDesign.Text(text), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, IsEnabled = !_vm.ReviewBusy && !_vm.IsGenerating };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Clears and rebuilds every child on each call; returns at once after Dispose.
    /// </summary>
    private void Render()
    {
        if (_disposed) return;
        _body.Children.Clear();
        if (!string.IsNullOrWhiteSpace(_vm.ReviewStatus))
            _body.Children.Add(ZalsaliaDesign.Text(_vm.ReviewStatus, 14, true));
        GenerationReview? review = _vm.Review;
        if (review is not null)
        {
            // Materialised once, because the list is counted, counted by NeedsDecision, and
            // grouped below.
            GenerationReviewIssue[] open = [.. GenerationPreviewBlocks.DisplayIssues(review)];
            // The heading counts only issues that need a decision, while the expander title counts
            // every displayed issue.
            _body.Children.Add(ZalsaliaDesign.Text($"Версия {review.Version} · Требует данных и проверки · Открыто: {open.Count(GenerationReviewRules.NeedsDecision)}", 16, semibold: true));
            UIElement preflight = ZalsaliaDesign.Columns(Button("Обновить замечания", async () => await _vm.RefreshReviewAsync()), Button("Повторить сохранённое действие", async () => await _vm.RetryReviewActionAsync()));
            // Turning off hit testing while busy adds to the per-button disable, so clicks on the
            // whole row are ignored.
            preflight.IsHitTestVisible = !_vm.ReviewBusy;
            _body.Children.Add(preflight);
            // The check button appears only when a repair has an original request and is in one of
            // these three states.
            if (review.Repair is { OriginalRequest: not null, State: "DispatchClaimed" or "ResponseStored" or "OutcomeUnknown" })
                _body.Children.Add(Button("Проверить результат включённой попытки без нового AI-вызова", async () => await _vm.CheckIncludedReviewAttemptAsync()));
            _body.Children.Add(ZalsaliaDesign.Text("Добавление файлов и ручные исправления бесплатны. Включённая AI-попытка предназначена для небольших замен, а не создания отсутствующей главы. Её доступность определяет сервер.", 13, true));
            StackPanel list = FluentControls.Stack();
            // Issues are grouped by section; a null or empty section gets a generic heading.
            foreach (var group in open.GroupBy(x => x.Section))
            {
                list.Children.Add(ZalsaliaDesign.Text(string.IsNullOrEmpty(group.Key) ? "Замечания к работе" : group.Key, 15, semibold: true));
                foreach (GenerationReviewIssue issue in group)
                {
                    string state = StateLabel(issue.State);
                    // result_limitations issues show their Reason passed through
                    // GenerationVolumeNotice; all others show the Requirement.
                    string plainText = issue.Code == "result_limitations" ? string.Join(" ", GenerationVolumeNotice.ForUser([issue.Reason])) : issue.Requirement;
                    Button row = Button($"{TypeLabel(issue.Code)} · {state}\n{plainText}", async () => await ShowIssueAsync(issue.Id));
                    row.HorizontalContentAlignment = HorizontalAlignment.Left;
                    AutomationProperties.SetName(row, $"{state}. {issue.Requirement}. {issue.Section}");
                    list.Children.Add(row);
                    // Issues with no text position cannot be highlighted in the text. So those
                    // needing a decision also get a button added straight to the body, above the
                    // expander and the text.
                    if (issue.Start is null && GenerationReviewRules.NeedsDecision(issue))
                    {
                        Button preview = Button($"{TypeLabel(issue.Code)} · {plainText}", async () => await ShowIssueAsync(issue.Id));
                        _body.Children.Add(preview);
                    }
                }
            }
            // The list is always built, but the expander is added only when at least one issue is
            // displayed.
            if (open.Length > 0)
            {
                Expander history = ZalsaliaDesign.Details($"Все замечания и история ({open.Length})", list);
                history.IsExpanded = _historyExpanded;
                history.Expanding += (_, _) => _historyExpanded = true;
                history.Collapsed += (_, _) => _historyExpanded = false;
                _body.Children.Add(history);
            }
        }
        string text = _vm.GeneratedText;
        // With no generated text, a placeholder replaces all blocks and the method ends there.
        if (string.IsNullOrWhiteSpace(text))
        {
            _body.Children.Add(ZalsaliaDesign.Text("Здесь появится подготовленный текст и замечания к нему.", 15, true));
            return;
        }
        _body.Children.Add(ZalsaliaDesign.Text("Открыты содержание, введение, литература и блоки с конкретными замечаниями. Остальные блоки скрыты. Выделение и копирование отключены; для перегенерации открытого абзаца нажмите правую кнопку мыши. Полный файл доступен по кнопке «Сохранить работу».", 14, true));
        IReadOnlyList<GenerationPreviewBlock> blocks = GenerationPreviewBlocks.Create(text, _vm.Review);
        // Only the first _visibleBlocks blocks are built; masked blocks count toward the cap too.
        foreach (GenerationPreviewBlock paragraph in blocks.Take(_visibleBlocks))
            if (!paragraph.IsVisible)
                _body.Children.Add(MaskedBlock());
            else
            {
                FrameworkElement content;
                if (paragraph.IsTable)
                {
                    Grid grid = new() { ColumnSpacing = 1, RowSpacing = 1, Background = ZalsaliaDesign.Token(this, "ZalsaliaBorderBrush") };
                    // offset holds the absolute position of the current line in the generated
                    // text, so cell highlights line up with issue positions.
                    int row = 0, offset = paragraph.Start;
                    foreach (string sourceLine in paragraph.Text.Split('\n'))
                    {
                        string trimmedLine = sourceLine.TrimEnd('\r');
                        // Separator rows are skipped: these are lines of only whitespace, dashes,
                        // colons and pipes, including empty lines. offset still moves past them;
                        // the +1 covers the '\n' removed by Split, and sourceLine still contains
                        // any '\r'.
                        if (trimmedLine.All(c => char.IsWhiteSpace(c) || c is '-' or ':' or '|')) { offset += sourceLine.Length + 1; continue; }
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        // Outer pipes are stripped before splitting. Example: "| a | b |" becomes
                        // " a | b " and then [" a ", " b "].
                        string[] cells = trimmedLine.Trim('|').Split('|');
                        while (grid.ColumnDefinitions.Count < cells.Length) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 100 });
                        int search = 0;
                        for (int i = 0; i < cells.Length; i++)
                        {
                            string cell = cells[i].Trim();
                            // The search resumes after the previous match, so repeated cells map
                            // to successive positions. Example: in "| x | x |" the first x is
                            // found at 2, search becomes 3, and the second is found at 6.
                            int found = trimmedLine.IndexOf(cell, search, StringComparison.Ordinal);
                            search = Math.Max(search, found + cell.Length);
                            // A failed search (-1) falls back to the line start. The first
                            // non-separator row is styled as a heading.
                            RichTextBlock label = Text(cell, offset + Math.Max(0, found), row == 0, false);
                            Border border = new() { Padding = new Microsoft.UI.Xaml.Thickness(10), Background = ZalsaliaDesign.Token(this, "ZalsaliaSurfaceBrush"), Child = label };
                            Grid.SetRow(border, row); Grid.SetColumn(border, i); grid.Children.Add(border);
                        }
                        row++; offset += sourceLine.Length + 1;
                    }
                    // Wide tables scroll horizontally, and vertical scrolling is turned off so the
                    // grid takes its full height.
                    content = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
                }
                else content = Text(paragraph.Text, paragraph.Start, paragraph.IsHeading, paragraph.Kind == AcademicLineKind.Body);
                _body.Children.Add(ParagraphBlock(content, paragraph));
            }
        // Raises the cap by 500 and rebuilds. Example: with 1200 blocks, the cap goes 500, 1000,
        // 1500, and the button disappears after the second click.
        if (blocks.Count > _visibleBlocks) _body.Children.Add(Button("Показать следующие блоки", () => { _visibleBlocks += 500; Render(); }));
    }

    private FrameworkElement MaskedBlock()
    {
        StackPanel skeleton = new() { Spacing = 7, Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 6) };
        // Three bars of shrinking width made with a right margin of (1 - width) * 150: 7.5, 19.5
        // and 52.5 pixels.
        foreach (double width in new[] { 0.95, 0.87, 0.65 })
            skeleton.Children.Add(new Border { Height = 12, CornerRadius = new CornerRadius(6), Opacity = 0.45, Background = ActualTheme == ElementTheme.Dark ? ZalsaliaDesign.Gradient("#50465F", "#302B40") : ZalsaliaDesign.Gradient("#C6BED8", "#E2DCED"), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Microsoft.UI.Xaml.Thickness(0, 0, (1 - width) * 150, 0) });
        skeleton.Children.Add(ZalsaliaDesign.Text("Блок скрыт в предпросмотре", 12, true));
        Border card = new() { Child = skeleton, Padding = new Microsoft.UI.Xaml.Thickness(12), CornerRadius = new CornerRadius(10), BorderThickness = new Microsoft.UI.Xaml.Thickness(1), BorderBrush = ZalsaliaDesign.Token(this, "ZalsaliaBorderBrush") };
        AutomationProperties.SetName(card, "Скрытый блок документа");
        return card;
    }

    private FrameworkElement ParagraphBlock(FrameworkElement content, GenerationPreviewBlock paragraph)
    {
        // The result id and text are captured when the block is built.
        int historyId = _vm.ResultHistoryId;
        string sourceText = _vm.GeneratedText;
        // Menu actions check this so a menu from an earlier render does nothing once the control
        // is disposed or the view model shows a different result or text.
        bool Current() => !_disposed && historyId == _vm.ResultHistoryId && sourceText == _vm.GeneratedText;

        // The border is always 1 pixel and only its brush changes on hover, so hovering does not
        // shift the layout.
        Border block = new() { Child = content, Padding = new Microsoft.UI.Xaml.Thickness(8), CornerRadius = new CornerRadius(8), BorderThickness = new Microsoft.UI.Xaml.Thickness(1), BorderBrush = new SolidColorBrush(Colors.Transparent), Background = new SolidColorBrush(Colors.Transparent) };
        block.PointerEntered += (_, _) => block.BorderBrush = ZalsaliaDesign.Token(this, "ZalsaliaBorderBrush");
        block.PointerExited += (_, _) => block.BorderBrush = new SolidColorBrush(Colors.Transparent);
        MenuFlyout menu = new();
        // One "open issue" item per issue linked to this block.
        foreach (Guid id in paragraph.IssueIds)
        {
            MenuFlyoutItem item = new() { Text = "Открыть замечание" };
            item.Click += async (_, _) =>
            {
                if (!Current()) return;
                await ShowIssueAsync(id);
            };
            menu.Items.Add(item);
        }
        MenuFlyoutItem regenerate = new() { Text = paragraph.IsTable ? "Перегенерировать таблицу…" : "Перегенерировать абзац…" };
        menu.Items.Add(regenerate);
        menu.Opening += (_, _) =>
        {
            // A stale menu shows the regenerate item disabled and skips the selection update.
            if (!Current()) { regenerate.IsEnabled = false; return; }
            // The selection is set before CanExecute, so the check runs with this block's start
            // and length.
            _vm.SetPreviewSelection(paragraph.Start, paragraph.Text.Length);
            // Headings can never be regenerated from the preview.
            regenerate.IsEnabled = !paragraph.IsHeading && _vm.RegenerateFragmentCommand.CanExecute(null);
            ToolTipService.SetToolTip(regenerate, regenerate.IsEnabled ? "Сначала будет показана стоимость; запуск требует подтверждения." : "Нужны подтверждённая запись истории и абзац от 20 до 12 000 символов; дождитесь завершения текущей операции.");
        };
        // Current and the selection are checked again on click, because state may change between
        // opening the menu and clicking.
        regenerate.Click += (_, _) => { if (!Current()) return; _vm.SetPreviewSelection(paragraph.Start, paragraph.Text.Length); if (!paragraph.IsHeading && _vm.RegenerateFragmentCommand.CanExecute(null)) _vm.RegenerateFragmentCommand.Execute(null); };
        block.ContextFlyout = menu;
        return block;
    }

    /// <summary>
    /// offset is the absolute start of text within the generated text; issue positions are absolute
    /// too.
    /// </summary>
    private RichTextBlock Text(string text, int offset, bool heading, bool indent)
    {
        RichTextBlock block = new() { FontSize = heading ? 18 : 16, IsTextSelectionEnabled = false, TextWrapping = TextWrapping.Wrap, Margin = new Microsoft.UI.Xaml.Thickness(0, heading ? 14 : 0, 0, heading ? 8 : 4) };
        Paragraph paragraph = new() { TextIndent = indent ? 24 : 0 };
        // Keeps issues with a section other than the whole-work label (case-insensitive), a
        // position, a positive length, and a span overlapping [offset, offset + text.Length). They
        // are sorted by start.
        GenerationReviewIssue[] issues = GenerationPreviewBlocks.DisplayIssues(_vm.Review).Where(x => !string.IsNullOrWhiteSpace(x.Section) && !x.Section.Equals("Вся работа", StringComparison.OrdinalIgnoreCase) && x.Start is { } start && start < offset + text.Length && start + x.Length > offset && x.Length > 0).OrderBy(x => x.Start).ToArray();
        int at = 0;
        foreach (GenerationReviewIssue issue in issues)
        {
            // Each span is clipped to the block. Example: offset 100, text length 50, issue Start
            // 90 Length 20 gives relative 0 and length min(150, 110) - 100 = 10.
            int relative = Math.Max(0, issue.Start!.Value - offset);
            int length = Math.Min(offset + text.Length, issue.Start.Value + issue.Length) - (offset + relative);
            // An issue that starts inside an earlier highlight is skipped entirely, so overlapping
            // issues never nest or split text.
            if (relative < at) continue;
            // Plain text between the previous highlight and this one.
            paragraph.Inlines.Add(new Run { Text = text[at..relative] });
            Hyperlink link = new();
            link.Inlines.Add(new Run { Text = text.Substring(relative, length) });
            link.Click += async (_, _) => await ShowIssueAsync(issue.Id);
            paragraph.Inlines.Add(link);
            // Each span is both a hyperlink that opens its issue and a coloured highlight over the
            // same range.
            TextHighlighter highlight = new() { Background = new SolidColorBrush(Highlight(issue.Code)), Foreground = ZalsaliaDesign.Token(this, "ZalsaliaTextBrush") };
            highlight.Ranges.Add(new TextRange { StartIndex = relative, Length = length });
            block.TextHighlighters.Add(highlight);
            at = relative + length;
        }
        // Whatever follows the last highlight, or the whole text when there are none.
        paragraph.Inlines.Add(new Run { Text = text[at..] });
        if (heading) paragraph.FontWeight = FontWeights.SemiBold;
        block.Blocks.Add(paragraph);
        if (issues.Length > 0)
        {
            ToolTip tooltip = new() { Content = "Нажмите для описания" };
            ToolTipService.SetToolTip(block, tooltip);
            // The tooltip is opened and closed by hand on pointer enter and exit.
            block.PointerEntered += (_, _) => tooltip.IsOpen = true;
            block.PointerExited += (_, _) => tooltip.IsOpen = false;
            AutomationProperties.SetName(block, "Текст с замечанием. Нажмите выделение или соответствующую карточку.");
        }
        return block;
    }

    private Windows.UI.Color Highlight(string code)
    {
        bool dark = ActualTheme == ElementTheme.Dark;
        // Contradiction codes, missing-content and source codes, and every other code get three
        // distinct colours; alpha is larger in the dark theme.
        return code is "factual_contradiction" or "numeric_contradiction"
            ? Windows.UI.Color.FromArgb(dark ? (byte)90 : (byte)55, 235, 76, 89)
            : code is "missing_required_content" or "source_limitations"
                ? Windows.UI.Color.FromArgb(dark ? (byte)90 : (byte)65, 235, 172, 40)
                : Windows.UI.Color.FromArgb(dark ? (byte)95 : (byte)45, 151, 71, 255);
    }

    /// <summary>
    /// Any state not listed here falls back to the open label.
    /// </summary>
    private static string StateLabel(string state) => state switch
    {
        "Accepted" => "Ограничение принято",
        "Resolved" => "Заменено вручную · проверить",
        "Deferred" => "Отложено",
        "Stale" => "Перепроверить после изменения",
        _ => "Открыто"
    };

    /// <summary>
    /// Both contradiction codes share one label; unknown codes get the generic label.
    /// </summary>
    private static string TypeLabel(string code) => code switch
    {
        "missing_required_content" => "Недостающие данные или содержание",
        "factual_contradiction" or "numeric_contradiction" => "Противоречие",
        "unsupported_claims" => "Неподтверждённое утверждение",
        "source_limitations" => "Источники",
        _ => "Замечание"
    };

    private ContentDialog Shell(string title, UIElement content, string close = "Назад")
    {
        // Dialog height is ActualHeight + 250 clamped to 180..600. Examples: 0 gives 250, 100
        // gives 350, 500 gives 600.
        ContentDialog dialog = new() { Title = title, XamlRoot = XamlRoot, RequestedTheme = ActualTheme, CloseButtonText = close, Content = new ScrollViewer { Content = content, MaxHeight = Math.Max(180, Math.Min(600, ActualHeight + 250)), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        _shownDialog = dialog;
        return dialog;
    }

    /// <summary>
    /// Opens the issue dialog in a loop: reopen brings it back after a sub-dialog is cancelled and
    /// after the file path. The issue is looked up again from the current review on each pass, and
    /// the loop returns if it is gone. ShowAsync throws InvalidOperationException when another
    /// content dialog is open, and SingleOrDefault throws it on duplicate ids; either case ends the
    /// loop with a notice at the top of the body.
    /// </summary>
    public async Task ShowIssueAsync(Guid id)
    {
        if (_dialogOpen || XamlRoot is null || _disposed) return;
        _dialogOpen = true; bool reopen = true;
        try { while (reopen && !_disposed) {
        reopen = false;
        GenerationReviewIssue? issue = _vm.Review?.Issues.SingleOrDefault(i => i.Id == id);
        if (issue is null) return;
        // Buttons set this before hiding the dialog. Closing with the close button leaves it
        // empty, so nothing runs and the loop ends.
        string action = "";
        StackPanel body = FluentControls.Stack(ZalsaliaDesign.Text(TypeLabel(issue.Code), 16, semibold: true), ZalsaliaDesign.Text("Требование: " + issue.Requirement, 16), ZalsaliaDesign.Text("Раздел: " + issue.Section, 16), ZalsaliaDesign.Text(string.Join(" ", GenerationVolumeNotice.ForUser([issue.Reason])), 16), ZalsaliaDesign.Text("Состояние: " + StateLabel(issue.State), 14, true));
        ContentDialog dialog = Shell("Замечание к работе", body, "Закрыть");
        foreach (var a in new[] { ("Добавить файл", "file"), ("Заменить на", "replace"), ("Пропустить", "defer"), ("Оставить", "accept") })
        {
            Button b = Button(a.Item1, () => { action = a.Item2; dialog.Hide(); });
            // Replace is disabled when the issue has no position, unless it is missing content;
            // that case goes to the insert form.
            if (a.Item2 == "replace" && issue.Start is null && issue.Code != "missing_required_content") { b.IsEnabled = false; ToolTipService.SetToolTip(b, "Точное место замены не найдено. Добавьте материал или выберите существующий фрагмент."); }
            body.Children.Add(b);
        }
        // Review is non-null here because the issue was just found in it.
        foreach (GenerationReviewMaterial material in _vm.Review!.Materials.Where(m => m.IssueId == id))
            body.Children.Add(ZalsaliaDesign.Text("Материал: " + material.FileName + " · " + (material.Status == "NoReadableData" ? "Нет подходящего текста" : "Извлечён, требует проверки"), 13, true));
        GenerationReviewRepair? repair = _vm.Review.Repair;
        if (repair is not null)
        {
            body.Children.Add(ZalsaliaDesign.Text(repair.Reason, 13, true));
            Button ai = Button("Одна включённая попытка AI-доработки", () => { action = "ai"; dialog.Hide(); });
            // The AI button needs all of these: the repair marked available, one of three states,
            // a positioned issue of at most 1200 characters, listed among the repair's original
            // issues, and needing a decision.
            ai.IsEnabled = repair.Available && repair.State is "Available" or "DispatchClaimed" or "ResponseStored" && issue.Start is not null && issue.Length <= 1200 && repair.OriginalIssueIds.Contains(issue.Id) && GenerationReviewRules.NeedsDecision(issue);
            body.Children.Add(ai);
        }
        await dialog.ShowAsync();
        if (action == "defer") await _vm.ReviewActionAsync(id, "Defer");
        else if (action == "accept") await _vm.ReviewActionAsync(id, "Accept");
        else if (action == "replace")
        {
            // The text box starts from the saved draft, and every edit is stored, so the text
            // survives Back and the reopened dialog.
            TextBox input = new() { Text = _drafts.GetValueOrDefault(id, ""), PlaceholderText = "Введите собственный текст замены", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, MaxLength = 300000 };
            input.TextChanged += (_, _) => _drafts[id] = input.Text;
            ComboBox choose = new() { Header = "Вставить отсутствующий материал после выбранного раздела", ItemsSource = GenerationReviewRules.Headings(_vm.GeneratedText), HorizontalAlignment = HorizontalAlignment.Stretch };
            StackPanel replacement = FluentControls.Stack(ZalsaliaDesign.Text("Текст будет вставлен буквально, без AI-переработки.", 16), input);
            // The heading picker appears only in insert mode, when the issue has no position.
            if (issue.Start is null) replacement.Children.Insert(1, choose);
            ContentDialog confirm = Shell(issue.Start is null ? "Добавить отсутствующий фрагмент" : "Заменить выбранный фрагмент", replacement, "Назад");
            confirm.PrimaryButtonText = "Заменить";
            // When inserting with no heading chosen, closing is cancelled and the header changes
            // to prompt for a choice.
            confirm.PrimaryButtonClick += (_, args) =>
            {
                if (!issue.Start.HasValue && choose.SelectedItem is null)
                {
                    args.Cancel = true;
                    choose.Header = "Выберите точное место вставки";
                }
            };
            // Insert passes the chosen heading; Replace passes null, since the picker was never
            // shown. Back reopens the issue dialog.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary) await _vm.ReviewActionAsync(id, issue.Start is null ? "Insert" : "Replace", input.Text, null, null, choose.SelectedItem as string);
            else reopen = true;
        }
        else if (action == "file")
        {
            StackPanel fileBody = FluentControls.Stack(ZalsaliaDesign.Text("Материал привяжется к этому замечанию. Чтение файла не запускает AI.", 16));
            ContentDialog confirm = Shell("Данные для замечания", fileBody, "Назад");
            bool chosen = false;
            // Hide returns the same result as Back, so this flag records whether the user actually
            // chose to add data.
            fileBody.Children.Add(Button("Добавить данные", () => { chosen = true; confirm.Hide(); }));
            await confirm.ShowAsync();
            if (chosen)
            {
                await _vm.AttachReviewFileAsync(id);
                StackPanel resultBody = FluentControls.Stack(ZalsaliaDesign.Text(_vm.ReviewStatus, 16));
                GenerationReviewMaterial? added = _vm.Review?.Materials.LastOrDefault(m => m.IssueId == id);
                // Shows the status and at most the first 1000 characters of the newest material
                // for this issue. Example: 2500 characters shows the first 1000.
                if (added is not null) resultBody.Children.Add(ZalsaliaDesign.Text(added.Text[..Math.Min(1000, added.Text.Length)], 14, true));
                await Shell("Результат чтения", resultBody, "Назад").ShowAsync();
            }
            // The issue dialog always returns after the file path, whether or not a file was
            // attached.
            reopen = true;
        }
        else if (action == "ai")
        {
            // MaxLength counts characters, but the confirm check counts UTF-8 bytes. 2000 Cyrillic
            // characters fit the box yet take 4000 bytes and are rejected.
            TextBox excerpt = new() { Header = "Буквальная выдержка из прикреплённого материала (до 2000 байт UTF-8)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MinHeight = 120 };
            var selected = new Dictionary<Guid, CheckBox>();
            // Candidates come from the same section and pass the same checks as the AI button,
            // capped at six. The current issue is pre-checked only if it is among those six.
            GenerationReviewIssue[] batchChoices = _vm.Review.Issues.Where(i => i.Section == issue.Section && i.Start is not null && i.Length <= 1200 && GenerationReviewRules.NeedsDecision(i) && _vm.Review.Repair!.OriginalIssueIds.Contains(i.Id)).Take(6).ToArray();
            StackPanel picker = FluentControls.Stack(ZalsaliaDesign.Text("Выберите до шести исходных замечаний одной главы. Чем больше контекст, тем меньше места для локальной правки.", 14, true));
            foreach (GenerationReviewIssue choice in batchChoices)
            {
                CheckBox cb = new() { Content = ZalsaliaDesign.Text(choice.Requirement), IsChecked = choice.Id == id, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                selected[choice.Id] = cb;
                picker.Children.Add(cb);
            }
            ContentDialog confirm = Shell("Включённая локальная попытка", FluentControls.Stack(ZalsaliaDesign.Text("Объединяются исходные замечания этой главы с точными небольшими фрагментами. Это не создание новой главы и не независимая AI-проверка. Дополнительного списания баллов нет.", 16), picker, excerpt), "Назад");
            confirm.PrimaryButtonText = "Запустить одну попытку";
            // Closing is cancelled while the excerpt exceeds 2000 bytes or no issue is checked.
            confirm.PrimaryButtonClick += (_, args) => { if (Encoding.UTF8.GetByteCount(excerpt.Text) > 2000 || !selected.Values.Any(c => c.IsChecked == true)) { args.Cancel = true; excerpt.Header = "Выберите замечание и выдержку не длиннее 2000 байт UTF-8"; } };
            // The ids of every checked box go with the excerpt; Back reopens the issue dialog.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary) await _vm.RunIncludedReviewAttemptAsync(id, excerpt.Text, [.. selected.Where(x => x.Value.IsChecked == true).Select(x => x.Key)]);
            else reopen = true;
        }
        }
        } catch (OperationCanceledException) { }
        catch (InvalidOperationException) { _body.Children.Insert(0, ZalsaliaDesign.Text("Закройте другое окно и повторно откройте замечание.", 14, true)); }
        finally { _dialogOpen = false; }
    }

    public void Dispose()
    {
        // The flag is set first so Render, menu actions and the dialog loop stop; then the open
        // dialog is hidden and the view model handler removed.
        _disposed = true;
        _shownDialog?.Hide();
        _vm.PropertyChanged -= Changed;
    }
}

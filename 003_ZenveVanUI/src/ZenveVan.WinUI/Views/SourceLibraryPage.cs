/*
 * Builds the controls of the source library page: the document list, fragment list, management
 * card, full-text search, AI answers and scientific publication search. It then hands them to
 * BuildWorkspace, which lays them out and subscribes to the view model. Local functions run the
 * confirmations and file operations; the save, ask and analysis handlers check _lifetime after a
 * failure so no notice appears once the page is disposed. Dialogs go through ShowDialogAsync, and
 * messages go through Show into the single _notice bar. Dispose cancels loads, unsubscribes and
 * releases the PDF view.
 */
using System.Linq;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.ViewModels.Assistant;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace ZenveVan.WinUI.Views;

/// <summary>Личная библиотека источников с отдельным просмотрщиком PDF.</summary>
public sealed partial class SourceLibraryPage : UserControl, IDisposable
{
    /// <summary>
    /// Cancelled once, in Dispose. Handlers pass its token to file and server calls, and reader
    /// loads are linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Starts hidden; OpenReaderAsync shows it only after the PDF bytes have loaded.
    /// </summary>
    private readonly SourcePdfView _pdfView = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// The single message bar; each Show replaces its message, so a newer notice overwrites an
    /// older one.
    /// </summary>
    private readonly InfoBar _notice = new() { IsOpen = false };
    /// <summary>
    /// Set to a no-op in the constructor and invoked by Dispose.
    /// </summary>
    private readonly Action _detach;
    /// <summary>
    /// Token source of the PDF load in progress; OpenReaderAsync replaces it on every call and
    /// Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _readerLoad;
    private Action? _detachWorkspace;
    /// <summary>
    /// _openReader and _showReader stay null until BuildWorkspace assigns them, so the handlers
    /// here check for null before calling them.
    /// </summary>
    private Func<int, Task>? _openReader;
    private Action? _showReader;
    /// <summary>
    /// Created before BuildWorkspace and placed in the tools panel; BuildWorkspace's Select expands
    /// it and scrolls to it.
    /// </summary>
    private Expander? _scientificDetails;

    /// <summary>
    /// Builds every control, hands them to BuildWorkspace and returns. The local functions declared
    /// after the return run only through the handlers wired here.
    /// </summary>
    public SourceLibraryPage(SourceLibraryViewModel model, IDialogService dialogs)
    {
        DataContext = model;
        var files = FluentControls.List("VisibleDocuments", "SelectedDocument", nameof(SourceDocumentDto.Title));
        files.SelectionMode = ListViewSelectionMode.Multiple;
        // Each selection change rewrites SelectedSourceIds with the Ids of all selected rows. For
        // example, three ticked rows give three Ids, and clearing the selection gives an empty
        // array.
        files.SelectionChanged += (_, _) => model.SelectedSourceIds = files.SelectedItems.OfType<SourceDocumentDto>().Select(d => d.Id).ToArray();
        files.MaxHeight = 520;
        // Clears the Title display path the list was created with, so the item template renders
        // the rows.
        files.DisplayMemberPath = "";
        files.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding StatusLabel}' Foreground='{ThemeResource ZalsaliaMutedBrush}'/><StackPanel Orientation='Horizontal' Spacing='12'><TextBlock Text='{Binding SizeLabel}'/><TextBlock Text='{Binding LocationLabel}'/></StackPanel>");

        // The collection chooser is bound to Collections and SelectedCollection and sits in the
        // management card below.
        var collections = FluentControls.Choice("Коллекция для загрузки или перемещения", "Collections", "SelectedCollection", nameof(KnowledgeCollectionDto.Name));
        var parts = FluentControls.List("Fragments");
        parts.MaxHeight = 620;
        parts.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding Section}' FontWeight='SemiBold'/><TextBlock Text='{Binding Text}' TextWrapping='Wrap' IsTextSelectionEnabled='True'/>");
        // BuildWorkspace adds the open button's click handler and relabels both buttons; save
        // writes the original file to disk.
        var open = new Button { Content = "Открыть оригинал PDF" };
        var save = new Button { Content = "Сохранить оригинал" };
        save.Click += async (_, _) => await SaveOriginalAsync();
        var management = FluentControls.Stack(FluentControls.Card("Управление источником",
            collections, FluentControls.Input("Название", nameof(SourceLibraryViewModel.DocumentTitle)),
            FluentControls.Action("Сохранить название и коллекцию", nameof(SourceLibraryViewModel.SaveCommand)),
            FluentControls.Action("Добавить / убрать из избранного", nameof(SourceLibraryViewModel.FavoriteCommand)),
            FluentControls.Action("Подготовить смысловой поиск", nameof(SourceLibraryViewModel.IndexCommand))));
        // Deleting goes through a confirmation dialog rather than calling DeleteCommand directly.
        var delete = new Button { Content = "Удалить источник" };
        delete.Click += async (_, _) => await ConfirmAndDeleteAsync();
        management.Children.Add(delete);
        var results = FluentControls.List("SearchResults");
        results.MaxHeight = 700;
        results.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding DocumentTitle}' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding Fragment.Section}' TextWrapping='Wrap'/><TextBlock Text='{Binding Fragment.Text}' TextWrapping='Wrap' MaxLines='8'/>");
        results.IsItemClickEnabled = true;
        // A search result opens its fragment and, for PDFs, jumps to the fragment's page.
        results.ItemClick += async (_, e) =>
        {
            if (e.ClickedItem is SourceSearchHit hit)
            {
                await OpenAndShowSearchHitAsync(hit);
            }
        };
        var ask = new Button { Content = "Ответить по выбранным источникам", HorizontalAlignment = HorizontalAlignment.Stretch };
        ask.Click += async (_, _) => await AskWithKnowledgeAccessAsync();
        var answerSources = FluentControls.List("AnswerSources");
        answerSources.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding DocumentTitle}' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding Section}' TextWrapping='Wrap'/><TextBlock Text='{Binding Snippet}' TextWrapping='Wrap' MaxLines='5'/>");
        answerSources.IsItemClickEnabled = true;
        answerSources.ItemClick += async (_, e) =>
        {
            // Answer sources without a FragmentId do nothing. The rest become a SourceSearchHit
            // that keeps the item's score, with FragmentIndex 0 when it is missing, so they open
            // like search results.
            if (e.ClickedItem is KnowledgeSearchResultItem item && item.FragmentId is { } fragmentId)
            {
                await OpenAndShowSearchHitAsync(new SourceSearchHit(
                    new SourceFragmentDto(fragmentId, item.DocumentId, item.FragmentIndex ?? 0, item.PageNumber, item.Section, item.Snippet),
                    item.DocumentTitle, item.Score));
            }
        };
        var analyze = new Button { Content = "Оценить полный анализ книги", HorizontalAlignment = HorizontalAlignment.Stretch };
        analyze.Click += async (_, _) => await RequestFullAnalysisAsync();
        var copy = new Button { Content = "Копировать ответ" };
        copy.Click += (_, _) =>
        {
            // Copies the model's ExportText rather than the raw Answer, and only when an answer
            // exists.
            if (string.IsNullOrWhiteSpace(model.Answer)) { return; }
            var package = new DataPackage();
            package.SetText(model.ExportText());
            Clipboard.SetContent(package);
        };
        var saveExport = new Button { Content = "Сохранить Markdown" };
        saveExport.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(model.Answer)) { return; }
            try
            {
                var text = model.ExportText();
                // A null path means the save dialog was cancelled. Any failure shows a notice
                // unless the page is being disposed.
                var path = await dialogs.SaveFileDialogAsync("Markdown|*.md", "Zalsalia-источники.md", _lifetime.Token);
                if (path is not null) { await File.WriteAllTextAsync(path, text, _lifetime.Token); }
            }
            catch (Exception)
            {
                if (!_lifetime.IsCancellationRequested) { Show("Не удалось сохранить ответ."); }
            }
        };
        var history = FluentControls.List("QuestionHistory");
        history.DisplayMemberPath = nameof(SourceQuestionDto.Question);
        history.MaxHeight = 320;
        history.IsItemClickEnabled = true;
        history.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is SourceQuestionDto item) { model.RestoreQuestion(item); }
        };
        var cancel = new Button { Content = "Отменить текущую операцию" };
        cancel.Click += (_, _) => model.CancelOperation();
        var assistant = FluentControls.Stack(
            FluentControls.Card("Поиск по всему содержимому", FluentControls.Input("Слова или вопрос", nameof(SourceLibraryViewModel.Query), true), FluentControls.Action("Найти в библиотеке", nameof(SourceLibraryViewModel.SearchCommand), true),
                ZalsaliaDesign.Text("Нажмите на результат, чтобы перейти к фрагменту. Для PDF сохраняются страницы, для DOCX — разделы и блоки.", 14, muted: true), results),
            FluentControls.Card("Вопросы по источникам", ask, analyze, FluentControls.Input("Ответ", nameof(SourceLibraryViewModel.Answer), true, multi: true), copy, saveExport, answerSources, cancel,
                ZalsaliaDesign.Details("Сохранённые вопросы", history)));
        var scientificResults = FluentControls.List("ScientificResults");
        scientificResults.MaxHeight = 420;
        scientificResults.SelectionMode = ListViewSelectionMode.Single;
        scientificResults.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding AuthorsLabel}' TextWrapping='Wrap'/><TextBlock Text='{Binding DetailsLabel}' TextWrapping='Wrap'/><TextBlock Text='{Binding EvidenceLabel}' TextWrapping='Wrap'/>");
        var selectedPublications = FluentControls.List("ScientificSelections");
        selectedPublications.MaxHeight = 300;
        selectedPublications.SelectionMode = ListViewSelectionMode.Single;
        selectedPublications.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding Source.Title}' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Text='{Binding ProcessingStatus}'/><TextBlock Text='{Binding Source.EvidenceLabel}' TextWrapping='Wrap'/>");
        var scientificTypes = new[] { ("Все типы", ""), ("Статьи", "article"), ("Книги", "book"), ("Главы книг", "book-chapter"), ("Диссертации", "dissertation"), ("Обзоры", "review"), ("Отчёты", "report"), ("Препринты", "preprint") };
        // Each pair is flipped into KeyValuePair(value, label): the label is shown and the value
        // is bound to ScientificType. For example, "Книги" sets "book" and "Все типы" sets an
        // empty string.
        var scientificType = new ComboBox { Header = "Тип публикации", ItemsSource = scientificTypes.Select(x => new KeyValuePair<string, string>(x.Item2, x.Item1)).ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key", HorizontalAlignment = HorizontalAlignment.Stretch };
        FluentControls.Bind(scientificType, Selector.SelectedValueProperty, nameof(SourceLibraryViewModel.ScientificType));
        // The checkbox reads ScientificOpenOnly once, at creation, and afterwards only writes
        // changes back to the model.
        var scientificOpenOnly = new CheckBox { Content = "Только открытый доступ", IsChecked = model.ScientificOpenOnly };
        scientificOpenOnly.Checked += (_, _) => model.ScientificOpenOnly = true;
        scientificOpenOnly.Unchecked += (_, _) => model.ScientificOpenOnly = false;
        // Every action button goes through MakeButton. Previous page never requests a page below
        // 1, so on page 1 it repeats the page-1 search. Buttons that read a list selection do
        // nothing when that list has none. The verify and process buttons call
        // ProcessScientificAsync with true and false respectively.
        var scientific = FluentControls.Card("Научные публикации",
            FluentControls.Input("Тема, название или DOI", nameof(SourceLibraryViewModel.ScientificQuery)),
            scientificType,
            scientificOpenOnly,
            FluentControls.Input("Год от (необязательно)", nameof(SourceLibraryViewModel.ScientificYearFrom)),
            FluentControls.Input("Год до (необязательно)", nameof(SourceLibraryViewModel.ScientificYearTo)),
            MakeButton("Найти OpenAlex / Crossref", () => FindAsync(1)),
            MakeButton("Предыдущая страница", () => FindAsync(Math.Max(1, model.ScientificPage - 1))),
            MakeButton("Следующая страница", () => FindAsync(model.ScientificPage + 1)),
            scientificResults,
            MakeButton("Добавить выбранную публикацию", async () =>
            {
                if (scientificResults.SelectedItem is AcademicSource source) { await model.SelectScientificAsync(source); }
            }),
            MakeButton("Автоподбор из найденных", model.AutoSelectScientificAsync),
            selectedPublications,
            MakeButton("Сверить выбранный источник", async () =>
            {
                if (selectedPublications.SelectedItem is ScientificSelectionDto selection) { await model.ProcessScientificAsync(selection, true); }
            }),
            MakeButton("Обработать доступный текст", async () =>
            {
                if (selectedPublications.SelectedItem is ScientificSelectionDto selection) { await model.ProcessScientificAsync(selection, false); }
            }),
            MakeButton("Обновить статус обработки", async () =>
            {
                if (selectedPublications.SelectedItem is ScientificSelectionDto selection) { await model.RefreshScientificProcessingAsync(selection); }
            }),
            MakeButton("Удалить из набора", async () =>
            {
                if (selectedPublications.SelectedItem is ScientificSelectionDto selection) { await model.DeleteScientificAsync(selection); }
            }),
            MakeButton("Новый набор для работы", model.NewScientificWorkspaceAsync),
            ZalsaliaDesign.Text("Бесплатные API-бюджеты ограничены сервером. Автоматические платные операции запрещены. Обработанные публикации можно выбрать в «Новой работе».", 14, muted: true));
        // The expander joins the tools panel, which becomes tab 4 in BuildWorkspace, where Select
        // opens it.
        _scientificDetails = ZalsaliaDesign.Details("Научный поиск и набор работы", scientific);
        assistant.Children.Add(_scientificDetails);
        Content = BuildWorkspace(model, dialogs, files, parts, open, save, management, assistant);
        _detach = () => { };
        return;

        async Task FindAsync(int page)
        {
            await model.FindScientificAsync(page);
        }

        // The save path is chosen before the original bytes are fetched. The suggested name falls
        // back to "source" when the document has no file name.
        async Task SaveOriginalAsync()
        {
            var document = model.SelectedDocument;
            if (document is null) { return; }
            try
            {
                var path = await dialogs.SaveFileDialogAsync("Исходный файл|*.*", document.FileName ?? "source", _lifetime.Token);
                if (path is null) { return; }
                await File.WriteAllBytesAsync(path, await model.OriginalAsync(document.Id, _lifetime.Token), _lifetime.Token);
            }
            catch (Exception)
            {
                if (!_lifetime.IsCancellationRequested) { Show("Не удалось сохранить оригинал."); }
            }
        }

        async Task ConfirmAndDeleteAsync()
        {
            // Does nothing while the model is busy or no document is selected. Close is the
            // default button, so Enter cancels.
            if (model.SelectedDocument is null || model.IsBusy) { return; }
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = "Удалить источник?",
                Content = "Оригинал и поисковый индекс этого документа будут удалены из вашей библиотеки.",
                PrimaryButtonText = "Удалить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close
            };
            if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary && model.DeleteCommand.CanExecute(null))
            {
                model.DeleteCommand.Execute(null);
            }
        }

        async Task OpenAndShowSearchHitAsync(SourceSearchHit hit)
        {
            // If opening the hit changes SelectedDocument, the change handler starts a page-1
            // load. Calling _openReader with the hit's page then cancels that load and opens the
            // right page. Hits without a page number keep the page-1 view.
            await model.OpenHitAsync(hit);
            _showReader?.Invoke();
            if (model.SelectedDocument is { ContentType: "application/pdf" } && hit.Fragment.PageNumber is { } page && _openReader is not null)
            {
                await _openReader(page);
            }
        }

        async Task AskWithKnowledgeAccessAsync()
        {
            if (model.IsBusy) { return; }
            // The button stays disabled during the check and the dialog; finally re-enables it
            // unless the page is being disposed.
            ask.IsEnabled = false;
            try
            {
                // The access check comes before any confirmation, and a refusal ends with a notice
                // and no dialog. The dialog shows the remaining quota, or a pointer to the plan
                // terms when none is reported.
                var access = await model.QueryAccessAsync(_lifetime.Token);
                if (!access.Allowed)
                {
                    Show("Для ИИ-ответа нужна доступная операция базы знаний в вашей подписке. Поиск и просмотр остаются доступны.");
                    return;
                }
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = "Ответ по источникам",
                    Content = "Будет использована операция базы знаний в рамках действующей подписки. Осталось: "
                        + (access.RemainingQuota?.ToString() ?? "см. условия плана")
                        + ". При повторе того же запроса после сетевой ошибки новая операция не расходуется.",
                    PrimaryButtonText = "Получить ответ",
                    CloseButtonText = "Отмена",
                    DefaultButton = ContentDialogButton.Close
                };
                if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary) { await model.AskAsync(); }
            }
            catch (Exception)
            {
                if (!_lifetime.IsCancellationRequested) { Show("Не удалось проверить доступность ИИ-ответа. Повторите позже."); }
            }
            finally
            {
                if (!_lifetime.IsCancellationRequested) { ask.IsEnabled = true; }
            }
        }

        async Task RequestFullAnalysisAsync()
        {
            if (model.IsBusy || model.SelectedDocument is null) { return; }
            analyze.IsEnabled = false;
            try
            {
                // Points of 0 mean a saved paid analysis opens without a new charge, and the
                // dialog wording and button change to match. Otherwise the dialog lists the parts,
                // reserved points and completed parts before the user confirms.
                var quote = await model.AnalysisQuoteAsync(_lifetime.Token);
                if (!quote.Available)
                {
                    Show("Полный анализ сейчас недоступен: " + quote.ErrorCode + ". Поиск по сохранённому тексту остаётся доступен.");
                    return;
                }
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = "Полный анализ книги",
                    Content = quote.Points == 0
                        ? "Сохранённый оплаченный анализ доступен без повторного списания."
                        : $"Будут обработаны все {quote.Parts} частей извлечённого текста. Резерв: {quote.Points} баллов. Итоговое списание не превысит эту сумму. Подготовленных частей: {quote.CompletedParts}. Это отдельная операция, она не расходует квоту обычного вопроса.",
                    PrimaryButtonText = quote.Points == 0 ? "Открыть анализ" : "Подтвердить и начать",
                    CloseButtonText = "Отмена",
                    DefaultButton = ContentDialogButton.Close
                };
                if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary) { await model.AnalyzeAsync(quote); }
            }
            catch (Exception)
            {
                if (!_lifetime.IsCancellationRequested) { Show("Не удалось получить серверную оценку полного анализа. Операция не запущена."); }
            }
            finally
            {
                if (!_lifetime.IsCancellationRequested) { analyze.IsEnabled = true; }
            }
        }

        // Wraps a scientific action so clicks are ignored while the model is busy and any
        // exception becomes one generic notice.
        Button MakeButton(string title, Func<Task> action)
        {
            var button = new Button { Content = title };
            button.Click += async (_, _) =>
            {
                if (model.IsBusy) { return; }
                try { await action(); }
                catch (Exception) { Show("Операция с научными источниками недоступна. Проверьте подключение и серверные ограничения."); }
            };
            return button;
        }
    }

    /// <summary>
    /// Wraps the given fragment in a StackPanel with 8 px spacing, so callers can pass several
    /// sibling elements, such as two TextBlocks, as one template.
    /// </summary>
    private static DataTemplate FragmentTemplate(string content) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='0,10'>" + content + "</StackPanel></DataTemplate>");

    private void Show(string message)
    {
        // Replaces any earlier message and reopens the bar.
        _notice.Message = message; _notice.IsOpen = true;
    }

    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // Keeps the dialog theme in step with the page while the dialog is open; the handler is
        // removed in finally so finished dialogs are no longer updated.
        void ApplyAppTheme(FrameworkElement _, object __) => dialog.RequestedTheme = ActualTheme;
        ActualThemeChanged += ApplyAppTheme;
        try { dialog.RequestedTheme = ActualTheme; return await dialog.ShowAsync(); }
        finally { ActualThemeChanged -= ApplyAppTheme; }
    }

    public void Dispose()
    {
        // Cancels the reader load and unsubscribes from the model before cancelling _lifetime, and
        // disposes the PDF view last.
        _readerLoad?.Cancel(); _readerLoad?.Dispose(); _detachWorkspace?.Invoke(); _detach();
        _lifetime.Cancel(); _lifetime.Dispose(); _pdfView.Dispose();
    }
}

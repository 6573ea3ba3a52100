/*
 * Builds the source library screen in code and ties it to a SourceLibraryViewModel. The screen has
 * a search row, category buttons, a status strip, a results list beside a tabbed reader, and a
 * collections and add strip at the bottom. Model property changes flow through OnModelChanged,
 * which switches between the extracted-text view, the PDF viewer, a bibliographic record preview
 * and an empty hint, all stacked in one grid cell. OpenReaderAsync loads PDFs: it cancels any
 * earlier load and drops results for a document that is no longer selected. Three flags (narrow,
 * reading, browsingCollections) drive ApplyCompactLayout, which the size handler, the expander and
 * selection changes all call.
 */
using System.ComponentModel;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.ViewModels.Assistant;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace ZenveVan.WinUI.Views;

public sealed partial class SourceLibraryPage
{
    /// <summary>
    /// Returns the page root. The caller passes in controls it has already configured, and this
    /// method uses them, relabels the open and save buttons and adds its own handlers. It assigns
    /// _showReader, _openReader and the unsubscribe action _detachWorkspace, so code outside this
    /// method can use those delegates only after it has run.
    /// </summary>
    private FrameworkElement BuildWorkspace(
        SourceLibraryViewModel model,
        IDialogService dialogs,
        ListView files,
        ListView parts,
        Button open,
        Button save,
        StackPanel management,
        StackPanel tools)
    {
        // Active category: accent fill, light foreground — same language as the rest of the app.
        Style CategoryStyle(bool active) => (Style)XamlReader.Load(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            $"<Setter Property='Background' Value='{{ThemeResource {(active ? "AccentFillColorDefaultBrush" : "ZalsaliaSurfaceBrush")}}}'/>" +
            $"<Setter Property='Foreground' Value='{(active ? "White" : "{ThemeResource ZalsaliaTextBrush}")}'/></Style>");
        // A native TabView gives every source workspace section the same system behavior and surface.
        var root = new Grid { Padding = new(22, 16, 22, 18), RowSpacing = 12 };
        // The six rows are, in order: header 0, search 1, categories 2, status 3, the
        // results/reader workspace 4 (the only star row) and the collections strip 5.
        // ApplyCompactLayout addresses row 4 by index, so inserting a row above it shifts that
        // target.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        { root.RowDefinitions.Add(new RowDefinition { Height = height }); }
        ZalsaliaDesign.Surface(root, _ => root.Background = ZalsaliaDesign.Token(root, "ZalsaliaBackgroundBrush"));
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new());
        header.Children.Add(ZalsaliaDesign.Text("Источники", 30, strong: true));
        var subtitle = ZalsaliaDesign.Text("Ищите, читайте и добавляйте материалы — всё в одном месте.", 14, muted: true);
        subtitle.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(subtitle);
        // The title takes an auto-width column and the subtitle fills the rest; the size handler
        // hides the subtitle when the root is narrower than 700.
        Grid.SetColumn(subtitle, 1); Add(root, header, 0);
        var query = new AutoSuggestBox
        {
            PlaceholderText = "Поиск по источникам, файлам и содержимому…",
            QueryIcon = new SymbolIcon(Symbol.Find),
            MinHeight = 46,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The box text is bound to WorkspaceQuery, and submitting the box awaits
        // RetryWorkspaceSearchAsync on the model.
        FluentControls.Bind(query, AutoSuggestBox.TextProperty, nameof(SourceLibraryViewModel.WorkspaceQuery));
        query.QuerySubmitted += async (_, _) => await model.RetryWorkspaceSearchAsync();
        // In Split a weight of 0 means Auto, so the query stretches while the filter button keeps
        // its natural width. The flyout holds a title filter bound to DocumentFilter and the
        // library refresh command.
        Add(root, Split(query, new Button
        {
            Content = "Фильтры",
            MinHeight = 46,
            Flyout = new Flyout { Content = FluentControls.Stack(ZalsaliaDesign.Text("Уточните результаты", 18, strong: true),
                FluentControls.Input("По названию", nameof(SourceLibraryViewModel.DocumentFilter)),
                FluentControls.Action("Обновить библиотеку", nameof(SourceLibraryViewModel.RefreshCommand)),
                ZalsaliaDesign.Text("Формат выбирается в категориях. Годы и тип публикации — в научном поиске.", 13, muted: true)) }
        }, 1, 0), 1);

        // Tab indices are fixed by the order of the AddTab calls below: 0 reader, 1 sections, 2
        // notes, 3 related sources, 4 AI and scientific search, 5 management. Select jumps to 4,
        // and the context menu and the ⋯ button jump to 5, so reordering the tabs breaks those
        // jumps.
        var tabs = new TabView { IsAddTabButtonVisible = false, TabWidthMode = TabViewWidthMode.SizeToContent };
        tabs.VerticalContentAlignment = VerticalAlignment.Stretch;
        tabs.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var categoryButtons = new List<Button>();
        // Shows tab 4, optionally presets ScientificType, then expands the scientific expander and
        // scrolls it into view. Called with no argument, it keeps the current ScientificType.
        void Select(string? type = null)
        {
            // «Ещё» is the advanced scientific search; every other category is a real file filter.
            tabs.SelectedIndex = 4;
            if (type is not null) { model.ScientificType = type; }
            if (_scientificDetails is not null)
            {
                _scientificDetails.IsExpanded = true;
                // The scroll is queued, so it runs after the current handler returns, once the
                // expander has been told to open. The lifetime check skips it if the page was
                // disposed before the queue ran.
                DispatcherQueue.TryEnqueue(() => { if (!_lifetime.IsCancellationRequested) { _scientificDetails.StartBringIntoView(); } });
            }
        }
        // CategoryStyle parses XAML on every call, so both variants are built once here and shared
        // by all category buttons.
        var categoryDefault = CategoryStyle(false);
        var categorySelected = CategoryStyle(true);
        // Highlights the button whose text equals model.FileCategory, so FileCategory holds the
        // button labels themselves. For example, FileCategory "PDF" gives the PDF button the
        // accent style and the others the default one; a value that matches no label leaves every
        // button plain.
        void Refresh() { foreach (var b in categoryButtons) { b.Style = b.Content as string == model.FileCategory ? categorySelected : categoryDefault; } }
        var categoryPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var category in new[] { "Все", "PDF", "DOCX", "TXT", "Ссылки", "Статьи", "ГОСТ/Нормативы", "Учебные материалы", "Научные статьи", "Книги", "Ещё" })
        {
            var button = new Button { Content = category, CornerRadius = new(12), Padding = new(16, 8, 16, 8) };
            categoryPanel.Children.Add(button); categoryButtons.Add(button);
            // Three labels are disabled and «Ещё» opens the scientific search. Every other label,
            // including "Книги" and "Научные статьи", becomes the FileCategory value when clicked
            // and re-highlights the row.
            if (category is "Ссылки" or "ГОСТ/Нормативы" or "Учебные материалы")
            {
                // Отдельная классификация для этих документов не хранится, поэтому кнопка неактивна.
                button.IsEnabled = false;
                ToolTipService.SetToolTip(button, "Отдельная классификация этого типа пока не хранится. Используйте поиск и коллекции.");
            }
            else if (category == "Ещё") { button.Click += (_, _) => Select(category == "Книги" ? "book" : category == "Ещё" ? null : "article"); }
            else { button.Click += (_, _) => { model.FileCategory = category; Refresh(); }; }
        }
        // Applies the initial highlight for whatever FileCategory the model already holds.
        Refresh();
        // Horizontal-only scrolling keeps the eleven category buttons on one line when they are
        // wider than the window.
        Add(root, new ScrollViewer { Content = categoryPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled }, 2);
        // The status row holds two activity indicators bound to IsBusy and IsSearching, the Status
        // and SearchError texts, and the shared _notice bar that Show opens.
        var status = FluentControls.Stack(FluentControls.Activity("IsBusy"), FluentControls.Activity("IsSearching"),
            FluentControls.Read("Status", 12), FluentControls.Read("SearchError", 12), _notice);
        status.Spacing = 2;
        Add(root, status, 3);
        // Lifts the height cap the caller set, so the list height comes from the layout.
        files.MaxHeight = double.PositiveInfinity;
        // Overrides the list's selected-row and checked-checkbox brushes with app brushes for both
        // themes. The application's Light and Dark theme dictionaries must exist and contain
        // ZalsaliaSelectedBrush and AccentFillColorDefaultBrush.
        foreach (var theme in new[] { "Light", "Dark" })
        {
            var source = (ResourceDictionary)Microsoft.UI.Xaml.Application.Current.Resources.ThemeDictionaries[theme];
            files.Resources.ThemeDictionaries[theme] = new ResourceDictionary
            {
                ["ListViewItemBackgroundSelected"] = source["ZalsaliaSelectedBrush"],
                ["ListViewItemBackgroundSelectedPointerOver"] = source["ZalsaliaSelectedBrush"],
                ["CheckBoxCheckBackgroundFillChecked"] = source["AccentFillColorDefaultBrush"]
            };
        }
        // Each SourceDocumentDto row shows its title, file name, size label and status label;
        // FragmentTemplate wraps this grid in its own StackPanel.
        files.ItemTemplate = FragmentTemplate("<Grid ColumnSpacing='12'><Grid.ColumnDefinitions><ColumnDefinition Width='34'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><FontIcon Glyph='&#xE8A5;' FontSize='24' Foreground='{ThemeResource ZalsaliaAccentBrush}'/><StackPanel Grid.Column='1' Spacing='4'><TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding FileName}' FontSize='12' Foreground='{ThemeResource ZalsaliaMutedBrush}' TextTrimming='CharacterEllipsis'/><StackPanel Orientation='Horizontal' Spacing='10'><TextBlock Text='{Binding SizeLabel}' FontSize='12'/><TextBlock Text='{Binding StatusLabel}' FontSize='12'/></StackPanel></StackPanel></Grid>");
        // One menu instance is shared by the files list and the results list. "Избранное" runs
        // FavoriteCommand. The second item never uses its paired SaveCommand; a click switches to
        // tab 5, where the title and collection are edited and saved.
        var menu = new MenuFlyout();
        foreach (var item in new[] { ("Избранное", model.FavoriteCommand),
                                     ("Переместить / переименовать", model.SaveCommand) })
        {
            var flyoutItem = new MenuFlyoutItem { Text = item.Item1 };
            if (item.Item1 == "Избранное") { flyoutItem.Command = item.Item2; }
            else { flyoutItem.Click += (_, _) => tabs.SelectedIndex = 5; }
            menu.Items.Add(flyoutItem);
        }
        files.ContextFlyout = menu;
        files.RightTapped += (_, e) =>
        {
            // Walks up from the tapped element through its visual parents to the first one whose
            // DataContext is a document, and selects that document. A tap that meets no such
            // parent leaves the selection as it was.
            for (DependencyObject? visual = e.OriginalSource as DependencyObject; visual is not null; visual = VisualTreeHelper.GetParent(visual))
            {
                if (visual is FrameworkElement { DataContext: SourceDocumentDto d })
                {
                    // Контекстное меню WinUI должно запускаться для нажатого файла, а не только для прежней строки.
                    files.SelectedItem = d;
                    break;
                }
            }
        };
        // The empty hint and the results list share row 0 of resultsHost. OnModelChanged shows the
        // hint only when there are neither visible documents nor workspace books, and picks its
        // wording.
        var empty = ZalsaliaDesign.Text("Источников пока нет. Добавьте файл или выберите другую коллекцию.", 14, muted: true);
        var resultsHost = new Grid { RowSpacing = 8 };
        resultsHost.RowDefinitions.Add(new());
        resultsHost.RowDefinitions.Add(new() { Height = new(0) });
        resultsHost.Children.Add(empty);
        // Items are WorkspaceSourceRow values from WorkspaceResults; a row can carry a library
        // Document or a bibliographic Source.
        var books = FluentControls.List("WorkspaceResults");
        books.MaxHeight = double.PositiveInfinity;
        books.ItemTemplate = FragmentTemplate("<StackPanel Spacing='4'><TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding Subtitle}' FontSize='12' Foreground='{ThemeResource ZalsaliaMutedBrush}' TextTrimming='CharacterEllipsis'/></StackPanel>");
        books.SelectionChanged += (_, _) =>
        {
            // A row with a Document selects it, which through OnModelChanged closes any record
            // preview and starts loading the reader. A row with only a Source opens the
            // bibliographic preview instead. Either way the reader tab is shown, and in the narrow
            // layout _showReader switches from the list to the reader.
            if (books.SelectedItem is WorkspaceSourceRow row)
            {
                if (row.Document is { } document) { model.SelectedDocument = document; }
                else if (row.Source is { } paper) { model.PreviewWorkspaceBook(paper); }
                tabs.SelectedIndex = 0;
                _showReader?.Invoke();
            }
        };
        books.ContextFlyout = menu;
        // Same right-click selection as the files list, matched on WorkspaceSourceRow contexts, so
        // the shared menu acts on the tapped result.
        books.RightTapped += (_, e) =>
        {
            for (DependencyObject? visual = e.OriginalSource as DependencyObject; visual is not null; visual = VisualTreeHelper.GetParent(visual))
            { if (visual is FrameworkElement { DataContext: WorkspaceSourceRow item }) { books.SelectedItem = item; break; } }
        };
        // The items panel exists only once the list has loaded. KeepItemsInView holds the rows the
        // user is looking at in place when the result collection changes.
        books.Loaded += (_, _) => { if (books.ItemsPanelRoot is ItemsStackPanel panel) { panel.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepItemsInView; } };
        resultsHost.Children.Add(books);
        var resultsHeader = Split(ZalsaliaDesign.Text("Результаты поиска", 18, strong: true),
            FluentControls.Read("WorkspaceSummary", 12), 1, 0);
        var resultPanel = Surface(WithHeader(resultsHeader, resultsHost));

        // The reader title and file name bind to SelectedDocument, and the title is capped at two
        // lines.
        var readerTitle = FluentControls.Read("SelectedDocument.Title", 18); readerTitle.FontWeight = FontWeights.SemiBold; readerTitle.MaxLines = 2; readerTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        // Relabels the buttons the constructor created. The save click handler stays as wired
        // there; the open handler is added near the end of this method.
        save.Content = "Скачать"; open.Content = "Открыть оригинал PDF";
        var favorite = FluentControls.Action("☆", nameof(SourceLibraryViewModel.FavoriteCommand));
        ToolTipService.SetToolTip(favorite, "Добавить / убрать из избранного");
        var more = new Button { Content = "⋯" };
        // The ⋯ button opens tab 5, the management panel.
        more.Click += (_, _) => tabs.SelectedIndex = 5;
        var titleBlock = FluentControls.Stack(readerTitle, FluentControls.Read("SelectedDocument.FileName", 12));
        titleBlock.Spacing = 4;
        // Column 0 of readerHeader is titleBlock. The back button is later inserted into it by
        // casting Children[0], which relies on Split adding the left element first.
        var readerHeader = Split(titleBlock, ZalsaliaDesign.Row(save, favorite, more), 1, 0);
        parts.MaxHeight = double.PositiveInfinity;
        // The text view puts the open-PDF button and a "more fragments" command above the caller's
        // fragment list, parts.
        var text = WithHeader(ZalsaliaDesign.Row(open, FluentControls.Action("Следующие фрагменты", nameof(SourceLibraryViewModel.MoreCommand))), parts);
        // pageNumber holds the current page (minimum 1), and zoom starts at index 1, "100%". Both
        // call Navigate when they change. The arrow buttons only change pageNumber.Value, which in
        // turn calls Navigate.
        var pageNumber = new NumberBox { Minimum = 1, Value = 1, Width = 90, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var previousPage = new Button { Content = "‹" }; var nextPage = new Button { Content = "›" };
        var zoom = new ComboBox { ItemsSource = new[] { "75%", "100%", "125%", "150%", "200%" }, SelectedIndex = 1, Width = 100 };
        var pager = ZalsaliaDesign.Row(previousPage, pageNumber, nextPage, FluentControls.Read("SelectedDocument.LocationLabel", 12), zoom);
        pageNumber.ValueChanged += (_, _) => Navigate();
        zoom.SelectionChanged += (_, _) => Navigate();
        previousPage.Click += (_, _) => pageNumber.Value = Math.Max(1, pageNumber.Value - 1);
        // Next is capped at PageCount, or at 1 when the document has no page count or nothing is
        // selected. For example, on page 8 of 8 the value stays 8.
        nextPage.Click += (_, _) => pageNumber.Value = Math.Min(model.SelectedDocument?.PageCount ?? 1, pageNumber.Value + 1);
        // Sends the current page and zoom to the PDF view and refreshes the arrow buttons. The
        // zoom label is parsed by trimming the percent sign, so "125%" becomes 125; every zoom
        // item must therefore be digits followed by "%".
        void Navigate()
        {
            // NumberBox reports NaN when its text is cleared, so navigation waits until it holds a
            // real number.
            if (double.IsNaN(pageNumber.Value)) { return; }
            _pdfView.NavigatePage((int)pageNumber.Value, int.Parse(((string)zoom.SelectedItem!).TrimEnd('%')));
            // Previous is enabled above page 1. Next is enabled only below PageCount, which counts
            // as 0 without a document. For example, page 3 of 8 enables both, and with no document
            // Next is disabled.
            previousPage.IsEnabled = pageNumber.Value > 1; nextPage.IsEnabled = pageNumber.Value < (model.SelectedDocument?.PageCount ?? 0);
        }
        // pdfBody starts collapsed; only OpenReaderAsync shows it, after a PDF has been fetched.
        var pdfBody = WithHeader(pager, _pdfView); pdfBody.Visibility = Visibility.Collapsed;
        // The text view, pdfBody, readerEmpty and bookView all occupy the single cell of
        // readerStage. OnModelChanged and OpenReaderAsync set their Visibility to decide what
        // shows.
        var readerStage = new Grid();
        readerStage.Children.Add(text);
        readerStage.Children.Add(pdfBody);
        var readerEmpty = ZalsaliaDesign.Text("Выберите источник слева, чтобы открыть его содержимое.", 16, muted: true);
        readerEmpty.HorizontalAlignment = HorizontalAlignment.Center; readerEmpty.VerticalAlignment = VerticalAlignment.Center;
        readerStage.Children.Add(readerEmpty);
        var bookTitle = FluentControls.Read("SelectedWorkspaceBook.Title", 22);
        // The details pane for a bibliographic record binds every field to SelectedWorkspaceBook.
        var details = Scroll(FluentControls.Stack(bookTitle, FluentControls.Read("SelectedWorkspaceBook.AuthorsLabel", 16), FluentControls.Read("SelectedWorkspaceBook.DetailsLabel", 13), FluentControls.Read("SelectedWorkspaceBook.Abstract", 14), ZalsaliaDesign.Text("Это библиографическая запись. Полный текст не скачан. Доступность зависит от лицензии и каталога.", 13, muted: true)));
        // Adds the previewed record to ScientificSelections; OnModelChanged disables this button
        // for retracted records.
        var addBook = new Button { Content = "Добавить в набор источников" }; addBook.Click += async (_, _) => { if (model.SelectedWorkspaceBook is { } book) { await model.SelectScientificAsync(book); } };
        var processBook = new Button { Content = "Загрузить доступный текст" }; processBook.Click += async (_, _) =>
        {
            // Steps run strictly in order. The record is added to the selections, and its
            // selection is found by SourceId. It is then processed with the same false flag the
            // "Обработать доступный текст" button uses, and looked up again by Id to read its
            // DocumentId after processing. Only when a DocumentId is present is the library
            // refreshed and that document selected, which opens it in the reader; otherwise the
            // click ends without a message.
            if (model.SelectedWorkspaceBook is not { } book) { return; }
            await model.SelectScientificAsync(book);
            var selection = model.ScientificSelections.FirstOrDefault(x => x.Source.SourceId == book.SourceId);
            if (selection is not null)
            {
                await model.ProcessScientificAsync(selection, false);
                var documentId = model.ScientificSelections.FirstOrDefault(x => x.Id == selection.Id)?.DocumentId;
                if (documentId is { } id)
                {
                    await model.RefreshAsync();
                    model.SelectedDocument = model.Documents.FirstOrDefault(x => x.Id == id);
                }
            }
        };
        var bookView = WithHeader(ZalsaliaDesign.Row(addBook, processBook), details);
        bookView.Visibility = Visibility.Collapsed;
        readerStage.Children.Add(bookView);
        // The fragments list in tab 1 shows only each fragment's Section heading.
        var fragments = FluentControls.List("Fragments"); fragments.MaxHeight = double.PositiveInfinity;
        fragments.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding Section}' TextTrimming='CharacterEllipsis'/>");
        fragments.IsItemClickEnabled = true;
        fragments.ItemClick += async (_, e) =>
        {
            // A clicked fragment becomes a SourceSearchHit with the current document's title and a
            // score of 1. The hit is opened on the model, and the reader reopens at the fragment's
            // page, or page 1 when it has none. OpenReaderAsync does nothing further for non-PDF
            // documents.
            if (e.ClickedItem is SourceFragmentDto fragment && model.SelectedDocument is { } document)
            {
                await model.OpenHitAsync(new SourceSearchHit(fragment, document.Title, 1));
                tabs.SelectedIndex = 0;
                await OpenReaderAsync(fragment.PageNumber ?? 1);
            }
        };
        var sections = WithHeader(FluentControls.Stack(ZalsaliaDesign.Text("Разделы загруженных фрагментов", 16, strong: true),
            ZalsaliaDesign.Text("Это извлечённые заголовки, а не полное авторское оглавление. Дополнительные части загружаются кнопкой ниже.", 13, muted: true),
            FluentControls.Action("Следующие фрагменты", nameof(SourceLibraryViewModel.MoreCommand))), fragments);
        // The reader and sections tabs have empty headers.
        AddTab("", readerStage);
        AddTab("", sections);
        AddTab("Заметки", FluentControls.Stack(ZalsaliaDesign.Text("Личные текстовые материалы", 18, strong: true),
            ZalsaliaDesign.Text("Заметку можно сохранить как TXT или Markdown и загрузить в коллекцию. Создайте текстовый источник в панели добавления. Привязанные к странице заметки пока не поддерживаются.", 14, muted: true),
            FluentControls.Action("Загрузить заметку TXT / Markdown", nameof(SourceLibraryViewModel.UploadCommand))));
        // Tab 3 reuses the model's SearchResults. A click opens the hit, returns to the reader tab
        // and loads the PDF at the hit's page, or page 1 when it has none.
        var searchHits = FluentControls.List("SearchResults"); searchHits.MaxHeight = double.PositiveInfinity;
        searchHits.ItemTemplate = FragmentTemplate("<TextBlock Text='{Binding DocumentTitle}' FontWeight='SemiBold'/><TextBlock Text='{Binding Fragment.Section}' TextWrapping='Wrap'/>");
        searchHits.IsItemClickEnabled = true;
        searchHits.ItemClick += async (_, e) =>
        {
            if (e.ClickedItem is SourceSearchHit hit) { await model.OpenHitAsync(hit); tabs.SelectedIndex = 0; await OpenReaderAsync(hit.Fragment.PageNumber ?? 1); }
        };
        AddTab("Связанные источники", WithHeader(ZalsaliaDesign.Text("Совпадения текущего поиска по содержимому библиотеки; автоматические связи между книгами не построены.", 13, muted: true), searchHits));
        // Tab 4 hosts the caller's tools panel, which contains the scientific expander that Select
        // scrolls to.
        AddTab("ИИ и научный поиск", Scroll(tools));
        AddTab("Управление", Scroll(management));
        var readerPanel = Surface(WithHeader(readerHeader, tabs));
        // Sizes the tab view to the panel height minus the header and a 42 px allowance, never
        // below 160. For example, a 700 px panel with a 60 px header gives 598.
        readerPanel.SizeChanged += (_, e) => tabs.Height = Math.Max(160, e.NewSize.Height - readerHeader.ActualHeight - 42);
        tabs.SizeChanged += (_, e) =>
        {
            // Each tab page gets the tab view's height minus 44, never below 100, so 598 gives
            // 554.
            foreach (var item in tabs.TabItems.OfType<TabViewItem>())
            {
                if (item.Content is FrameworkElement page) { page.Height = Math.Max(100, e.NewSize.Height - 44); }
            }
        };
        // In the wide layout the results take 38% and the reader 62% of the width; the size
        // handler rewrites these weights for the narrow layout.
        var workspace = Split(resultPanel, readerPanel, 0.38, 0.62);
        Add(root, workspace, 4);
        // The list and read toggles sit in a third, auto-width column of the results header and
        // are visible only below 940 px.
        var list = new Button { Content = "Список" }; var read = new Button { Content = "Чтение" }; var compact = ZalsaliaDesign.Row(list, read);
        compact.Visibility = Visibility.Collapsed;
        resultsHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        resultsHeader.Children.Add(compact); Grid.SetColumn(compact, 2);
        // State read by ApplyCompactLayout. reading chooses the reader over the list in the narrow
        // layout, narrow mirrors the last width check, and browsingCollections mirrors the bottom
        // expander.
        var reading = false; var narrow = false; var browsingCollections = false;
        // ShowReader is exposed through _showReader, so result selection and the constructor's
        // search-hit handlers can switch the narrow layout to the reader.
        void ShowReader() { tabs.SelectedIndex = 0; reading = true; ApplyCompactLayout(); }
        _showReader = ShowReader;
        list.Click += (_, _) => { reading = false; ApplyCompactLayout(); };
        read.Click += (_, _) => { reading = true; ApplyCompactLayout(); };
        // The back button goes to the front of titleBlock and, like the toggles, shows only in the
        // narrow layout.
        var back = new Button { Content = "← Список", Visibility = Visibility.Collapsed };
        back.Click += (_, _) => { reading = false; ApplyCompactLayout(); };
        ((StackPanel)readerHeader.Children[0]).Children.Insert(0, back);
        // Список намеренно остаётся компактной полосой: основное место отдано результатам и чтению.
        var collectionCards = FluentControls.List("Collections"); collectionCards.MaxHeight = 110;
        collectionCards.SelectionMode = ListViewSelectionMode.Single; collectionCards.IsItemClickEnabled = true;
        // A horizontal ItemsStackPanel plus horizontal-only scrolling turns the collections list
        // into a single row of 140 px cards under the 110 px height cap.
        collectionCards.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ItemsStackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
        collectionCards.SetValue(Microsoft.UI.Xaml.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        collectionCards.SetValue(Microsoft.UI.Xaml.Controls.ScrollViewer.HorizontalScrollModeProperty, ScrollMode.Enabled);
        collectionCards.SetValue(Microsoft.UI.Xaml.Controls.ScrollViewer.VerticalScrollModeProperty, ScrollMode.Disabled);
        collectionCards.ItemTemplate = FragmentTemplate("<StackPanel Width='140'><FontIcon Glyph='&#xE8B7;' FontSize='22' HorizontalAlignment='Left' Foreground='{ThemeResource ZalsaliaAccentBrush}'/><TextBlock Text='{Binding Name}' MaxLines='2' TextWrapping='Wrap' FontSize='13'/><TextBlock Text='{Binding DocumentCount}' Foreground='{ThemeResource ZalsaliaMutedBrush}' FontSize='12'/></StackPanel>");
        collectionCards.ItemClick += (_, e) =>
        {
            // A card click sets both SelectedCollection, which CreateTextSourceAsync requires, and
            // CollectionFilter, which narrows the list. "Все коллекции" clears only the filter and
            // the card selection and keeps SelectedCollection.
            if (e.ClickedItem is KnowledgeCollectionDto c) { model.SelectedCollection = c; model.CollectionFilter = c.Id; }
        };
        var all = new Button { Content = "Все коллекции" }; all.Click += (_, _) => { model.CollectionFilter = null; collectionCards.SelectedItem = null; };
        var create = new Button { Content = "+ Новая коллекция" };
        create.Click += async (_, _) =>
        {
            var nameText = new TextBox { Header = "Название коллекции", MaxLength = 160 };
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Новая коллекция", Content = nameText, PrimaryButtonText = "Создать", CloseButtonText = "Отмена" };
            // Only the primary button stores the typed name and runs CreateCollectionCommand, and
            // only when CanExecute allows it. Cancelling leaves NewCollectionName untouched.
            if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
            {
                model.NewCollectionName = nameText.Text;
                if (model.CreateCollectionCommand.CanExecute(null)) { model.CreateCollectionCommand.Execute(null); }
            }
        };
        var collections = Surface(WithHeader(Split(ZalsaliaDesign.Text("Мои коллекции", 18, strong: true),
            ZalsaliaDesign.Row(all, create), 1, 0), collectionCards));
        var controls = new Grid { ColumnSpacing = 8, RowSpacing = 8 }; controls.ColumnDefinitions.Add(new()); controls.ColumnDefinitions.Add(new()); controls.RowDefinitions.Add(new()); controls.RowDefinitions.Add(new());
        var upload = FluentControls.Action("↑ Загрузить файл", nameof(SourceLibraryViewModel.UploadCommand)); upload.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The DOI and import buttons both just open the scientific search through Select(); the
        // DOI button also explains where the DOI is entered.
        var addDoi = new Button { Content = "↗ Добавить DOI", HorizontalAlignment = HorizontalAlignment.Stretch }; addDoi.Click += (_, _) => { Select(); Show("Укажите DOI в научном поиске. Произвольные веб-страницы и ссылки издателей не скачиваются."); };
        var note = new Button { Content = "Создать заметку", HorizontalAlignment = HorizontalAlignment.Stretch };
        note.Click += async (_, _) => await CreateTextSourceAsync();
        var import = new Button { Content = "Импортировать", HorizontalAlignment = HorizontalAlignment.Stretch }; import.Click += (_, _) => { Select(); };
        // Places the four buttons two per row by index, using column index % 2 and row index / 2.
        // Upload and DOI therefore share row 0, and note and import share row 1.
        foreach (var (element, index) in new[] { upload, addDoi, note, import }.Select((e, i) => (e, i))) { controls.Children.Add(element); Grid.SetColumn(element, index % 2); Grid.SetRow(element, index / 2); }
        var add = Surface(FluentControls.Stack(ZalsaliaDesign.Text("Добавить источник", 18, strong: true), controls, ZalsaliaDesign.Text("Файлы до 10 МБ · OpenAlex / Crossref / Open Library", 12, muted: true)));
        // Collections take 64% and the add card 36% at a fixed 192 px height. In the narrow layout
        // the add card moves below the collections and the height doubles to 384.
        var lower = Split(collections, add, 0.64, 0.36);
        lower.Height = 192;
        var bottom = new Expander { Header = "Коллекции и добавление", IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        bottom.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // lower starts directly in bottomHost, matching the wide layout; the size handler moves it
        // into the expander when the window becomes narrow.
        var bottomHost = new Grid(); bottomHost.Children.Add(lower);
        Add(root, bottomHost, 5);
        // Keeps browsingCollections in step with the expander, so in the narrow layout opening it
        // hides the workspace row.
        DependencyPropertyChangedCallback expanded = (_, _) => { browsingCollections = bottom.IsExpanded; ApplyCompactLayout(); };
        bottom.RegisterPropertyChangedCallback(Expander.IsExpandedProperty, expanded);
        _openReader = OpenReaderAsync;
        open.Click += async (_, _) => await OpenReaderAsync();
        // _detachWorkspace undoes this subscription when the page is disposed. The synthetic
        // SelectedDocument change then applies the current model state once, so an already
        // selected document opens in the reader at once.
        model.PropertyChanged += OnModelChanged;
        _detachWorkspace = () => model.PropertyChanged -= OnModelChanged;
        OnModelChanged(null, new PropertyChangedEventArgs(nameof(SourceLibraryViewModel.SelectedDocument)));
        // The layout is narrow below 940 px, and the subtitle is hidden below 700. For example,
        // going from 1200 to 900 px makes narrow true, moves the collections strip into the
        // collapsed expander, and gives the workspace one full column with the reader over the
        // list. The add card then moves under the collections at 384 px.
        root.SizeChanged += (_, e) =>
        {
            var isNarrow = e.NewSize.Width < 940;
            subtitle.Visibility = e.NewSize.Width < 700 ? Visibility.Collapsed : Visibility.Visible;
            back.Visibility = compact.Visibility = isNarrow ? Visibility.Visible : Visibility.Collapsed;
            if (isNarrow != narrow)
            {
                // lower is detached from both hosts first because an element can have only one
                // parent. Only crossing the 940 px threshold moves it; other resizes leave the
                // hosts alone.
                bottom.Content = null;
                bottomHost.Children.Clear();
                if (isNarrow)
                {
                    // Collapsing an open expander also runs its callback, which clears
                    // browsingCollections before the layout is applied again.
                    bottom.IsExpanded = false;
                    bottom.Content = lower;
                    bottomHost.Children.Add(bottom);
                }
                else { bottomHost.Children.Add(lower); }
            }
            narrow = isNarrow;
            // In the narrow layout column 1 has zero width and the reader shares column 0 with the
            // list; ApplyCompactLayout then hides one of the two.
            workspace.ColumnDefinitions[0].Width = new GridLength(narrow ? 1 : 0.38, GridUnitType.Star);
            workspace.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(0.62, GridUnitType.Star);
            Grid.SetColumn(readerPanel, narrow ? 0 : 1);
            ApplyCompactLayout();
            // The bottom strip follows the same rule: the add card leaves its zero-width column
            // for a second star row.
            lower.ColumnDefinitions[0].Width = new GridLength(narrow ? 1 : 0.64, GridUnitType.Star);
            lower.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(0.36, GridUnitType.Star);
            lower.RowDefinitions.Clear();
            lower.RowDefinitions.Add(new RowDefinition());
            lower.RowDefinitions.Add(new RowDefinition { Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0) });
            Grid.SetColumn(add, narrow ? 0 : 1);
            Grid.SetRow(add, narrow ? 1 : 0);
            lower.Height = narrow ? 384 : 192;
        };
        return root;

        // Tabs cannot be closed, because the indices 4 and 5 used elsewhere depend on all six tabs
        // staying in place.
        void AddTab(string label, UIElement content)
        {
            tabs.TabItems.Add(new TabViewItem
            {
                Header = label,
                IsClosable = false,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = content
            });
        }

        // The wide layout shows both panels. In the narrow layout, an open collections expander
        // collapses the workspace and gives row 4 zero height. Otherwise the narrow layout shows
        // the list when reading is false and the reader when it is true.
        void ApplyCompactLayout()
        {
            workspace.Visibility = narrow && browsingCollections ? Visibility.Collapsed : Visibility.Visible;
            root.RowDefinitions[4].Height = narrow && browsingCollections ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            resultPanel.Visibility = !narrow || !reading ? Visibility.Visible : Visibility.Collapsed;
            readerPanel.Visibility = !narrow || reading ? Visibility.Visible : Visibility.Collapsed;
        }

        async Task CreateTextSourceAsync()
        {
            // A note is saved into SelectedCollection, so no dialog opens until a collection is
            // chosen. After that, title and body go to the model exactly as typed, including empty
            // text.
            if (model.SelectedCollection is null)
            {
                Show("Сначала создайте коллекцию для сохранения заметки.");
                return;
            }
            var title = new TextBox { Header = "Название", MaxLength = 140 };
            var body = new TextBox { Header = "Текст заметки", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240, MaxLength = 100000 };
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Создать текстовый источник",
                Content = FluentControls.Stack(title, body),
                PrimaryButtonText = "Сохранить TXT",
                CloseButtonText = "Отмена"
            };
            if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
            {
                await model.CreateTextSourceAsync(title.Text, body.Text);
            }
        }

        async Task OpenReaderAsync(int page = 1)
        {
            // Each call cancels and disposes the previous load, so a slower earlier fetch cannot
            // replace the current PDF. The new source is linked to _lifetime, so disposing the
            // page cancels it too.
            _readerLoad?.Cancel(); _readerLoad?.Dispose();
            var load = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _readerLoad = load;
            // The viewer is cleared and hidden before the type check, so selecting a non-PDF
            // document, or none, never leaves the previous PDF on screen.
            _pdfView.Clear();
            _pdfView.Visibility = Visibility.Collapsed;
            pdfBody.Visibility = Visibility.Collapsed;
            var document = model.SelectedDocument;
            // A null document also returns here, because null?.ContentType is null.
            if (document?.ContentType != "application/pdf") { return; }
            // Cancellation ends the load silently. Any other failure restores the text view and
            // shows a notice, unless this load was cancelled.
            try
            {
                var bytes = await model.OriginalAsync(document.Id, load.Token);
                // After the await, the bytes are dropped if this load was superseded or the
                // selection moved to another document.
                if (load.IsCancellationRequested || model.SelectedDocument?.Id != document.Id) { return; }
                text.Visibility = Visibility.Collapsed;
                pdfBody.Visibility = _pdfView.Visibility = Visibility.Visible;
                // A PageCount of null or 0 gives a maximum of 1. Clamping then maps page 12 of 8
                // to 8 and page 0 to 1.
                pageNumber.Maximum = Math.Max(1, document.PageCount ?? 1);
                pageNumber.Value = Math.Clamp(page, 1, (int)pageNumber.Maximum);
                // Zoom resets to 100%, and Navigate runs after OpenAsync to apply the page and
                // zoom and set the arrow states.
                zoom.SelectedIndex = 1; await _pdfView.OpenAsync(bytes, (int)pageNumber.Value); Navigate();
            }
            catch (OperationCanceledException) { }
            catch (Exception) { if (!load.IsCancellationRequested) { pdfBody.Visibility = Visibility.Collapsed; text.Visibility = Visibility.Visible; Show("PDF недоступен. Можно читать извлечённый текст или скачать оригинал."); } }
        }

        void OnModelChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Selecting a document closes the bibliographic preview through CloseWorkspaceBook.
            if (args.PropertyName == nameof(SourceLibraryViewModel.SelectedDocument) && model.SelectedDocument is not null)
            {
                model.CloseWorkspaceBook();
            }
            if (args.PropertyName == nameof(SourceLibraryViewModel.SelectedDocument))
            {
                // Any selection change returns to the reader tab and sets reading, so the narrow
                // layout shows the reader only when something is selected. It then starts a page-1
                // load without awaiting it; OpenReaderAsync handles its own load failures.
                tabs.SelectedIndex = 0;
                reading = model.SelectedDocument is not null;
                ApplyCompactLayout();
                _ = OpenReaderAsync();
            }
            // These property names are string literals and must match the view model's property
            // names exactly, or the branches never run.
            if (args.PropertyName is "SelectedWorkspaceBook" or "WorkspaceSummary" or "IsSearching")
            {
                bookView.Visibility = model.SelectedWorkspaceBook is not null ? Visibility.Visible : Visibility.Collapsed;
                if (model.SelectedWorkspaceBook is not null)
                {
                    // A selected record hides the text view, the PDF and the empty hint, so only
                    // its details show.
                    readerEmpty.Visibility = text.Visibility = pdfBody.Visibility = Visibility.Collapsed;
                }
                // Syncs the results list with the model. The row is matched by document Id when a
                // document is selected, otherwise by the record's SourceId. The list selection is
                // assigned only when it differs, and no matching row leaves it unchanged.
                var row = model.WorkspaceResults.FirstOrDefault(x => model.SelectedDocument is { } document
                    ? x.Document?.Id == document.Id
                    : model.SelectedWorkspaceBook is { } book && x.Source?.SourceId == book.SourceId);
                if (row is not null && !object.Equals(books.SelectedItem, row)) { books.SelectedItem = row; }
                // Adding needs a record that is not retracted; processing also needs open access.
                addBook.IsEnabled = model.SelectedWorkspaceBook is { IsRetracted: false };
                processBook.IsEnabled = model.SelectedWorkspaceBook is { IsOpenAccess: true, IsRetracted: false };
            }
            if (args.PropertyName is "SelectedDocument" or "WorkspaceSummary" or "CollectionFilter" or "IsSearching")
            {
                collectionCards.SelectedItem = model.Collections.FirstOrDefault(c => c.Id == model.CollectionFilter);
                readerEmpty.Visibility = model.SelectedDocument is null && model.SelectedWorkspaceBook is null ? Visibility.Visible : Visibility.Collapsed;
                text.Visibility = model.SelectedDocument is null ? Visibility.Collapsed : Visibility.Visible;
                // The hint shows only when there are neither visible documents nor workspace
                // books.
                empty.Visibility = model.VisibleDocuments.Count == 0 && model.WorkspaceBooks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Messages are checked in priority order: searching, then a non-blank query, then
                // an empty library, then an active collection filter, and finally the generic
                // text. For example, no query, five documents and a collection filter give the
                // empty-collection message.
                empty.Text = model.IsSearching
                    ? "Ищем по названиям и содержимому…"
                    : !string.IsNullOrWhiteSpace(model.WorkspaceQuery)
                        ? "По вашему запросу источники не найдены. Попробуйте другое написание, название или автора."
                        : model.Documents.Count == 0
                            ? "Библиотека пуста. Создайте коллекцию и добавьте первый файл."
                            : model.CollectionFilter.HasValue && string.IsNullOrWhiteSpace(model.WorkspaceQuery)
                                ? "В этой коллекции нет подходящих источников. Добавьте файл или измените фильтр."
                                : "Ничего не найдено. Измените запрос или фильтры.";
                favorite.Content = model.SelectedDocument?.IsFavorite == true ? "★" : "☆";
                // Download and open are usable only while a document is selected.
                save.IsEnabled = open.IsEnabled = model.SelectedDocument is not null;
            }
        }

        // Adds the element to root and places it in the given row.
        static void Add(Grid root, FrameworkElement element, int row) { root.Children.Add(element); Grid.SetRow(element, row); }
        // Wraps content in a vertical-only ScrollViewer with 8 px padding, so wide content is
        // sized to the width instead of scrolling sideways.
        static ScrollViewer Scroll(UIElement content)
        {
            var scrollViewer = new ScrollViewer { Content = content };
            scrollViewer.Padding = new(8);
            scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return scrollViewer;
        }
        // The application resources must define ZalsaliaCardStyle, or this cast fails.
        static Border Surface(UIElement content) => new() { Child = content, Padding = new(14), BorderThickness = new(1), CornerRadius = new(16), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ZalsaliaCardStyle"] };
        // Returns a two-row grid: an auto-height header on top and the body filling the rest.
        static Grid WithHeader(FrameworkElement header, FrameworkElement body)
        { var grid = new Grid { RowSpacing = 12 }; grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new()); grid.Children.Add(header); grid.Children.Add(body); Grid.SetRow(body, 1); return grid; }
        // A weight of 0 makes that column Auto; any other weight is a star share. For example,
        // Split(a, b, 0.38, 0.62) divides the width 38/62, and Split(a, b, 1, 0) stretches a
        // beside a naturally sized b.
        static Grid Split(FrameworkElement left, FrameworkElement right, double first, double second) { var grid = new Grid { ColumnSpacing = 12 }; grid.ColumnDefinitions.Add(new() { Width = first == 0 ? GridLength.Auto : new GridLength(first, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = second == 0 ? GridLength.Auto : new GridLength(second, GridUnitType.Star) }); grid.Children.Add(left); grid.Children.Add(right); Grid.SetColumn(right, 1); return grid; }
    }
}

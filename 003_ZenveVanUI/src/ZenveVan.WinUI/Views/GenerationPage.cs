/*
 * Builds a WinUI page for preparing and reviewing a generated study work. Form cards bind to
 * GenerationViewModel, and the attached-file controls bind to a separate FileManagementViewModel.
 * A fixed bottom bar holds the primary button, which switches between saving, buying points and
 * generating. Every view-model property change and every CanExecuteChanged of the generate and
 * save commands runs UpdateAction, which keeps that bar and the library button in step. Two flags,
 * _bringResultRequested and _hasResult, decide when the result expander is scrolled into view, and
 * user input on the scroll viewer cancels a pending scroll. Dispose must be called when the page
 * is discarded so the view-model subscriptions and child controls are released.
 */
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.WinUI.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

using Windows.ApplicationModel.DataTransfer;

namespace ZenveVan.WinUI.Views;

/// <summary>
/// Implements IDisposable because the constructor subscribes to view-model events that outlive the
/// page. Dispose removes those handlers.
/// </summary>
public sealed class GenerationPage : UserControl, IDisposable
{
    private readonly GenerationViewModel _vm;
    private readonly Button _generate;
    private readonly Button _newWork;
    private readonly Button _libraryButton;
    /// <summary>
    /// Non-null only while the library dialog is open. It blocks a second dialog and disables the
    /// library button.
    /// </summary>
    private ContentDialog? _libraryDialog;
    private readonly Button _savePrevious;
    private readonly TextBlock _actionPriceTitle;
    private readonly TextBlock _actionPrice;
    private readonly Expander _result;
    /// <summary>
    /// Stays null when no SourceLibraryClient is passed. In that case the library button stays
    /// disabled and ShowLibraryAsync returns at once.
    /// </summary>
    private readonly GenerationSourcePicker? _sources;
    private readonly GenerationReviewPreview _reviewPreview;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// A pending request to scroll the result expander into view. It is set when a result first
    /// appears or arrives during generation. Pointer presses, wheel turns and key presses on the
    /// scroll viewer clear it, so user scrolling is not overridden by layout-driven repeats.
    /// </summary>
    private bool _bringResultRequested;
    /// <summary>
    /// Records whether non-blank GeneratedText has already been seen. Changed uses it to tell a
    /// first result from later edits of the same text.
    /// </summary>
    private bool _hasResult;

    /// <summary>
    /// buy is called both by the primary button when more points are needed and by the balance
    /// link. library and recentOperations are optional and only add their features when supplied.
    /// </summary>
    public GenerationPage(GenerationViewModel vm, FileManagementViewModel files, Action buy, SourceLibraryClient? library = null, Func<FrameworkElement, Task>? recentOperations = null) : base()
    {
        _vm = vm;
        DataContext = vm;
        AutoSuggestBox teachers = new()
        {
            Header = "Преподаватель",
            PlaceholderText = "Начните вводить ФИО",
            TextMemberPath = nameof(ZENVEVAN.Core.Models.Teacher.FullName)
        };
        FluentControls.Bind(teachers, ItemsControl.ItemsSourceProperty, nameof(GenerationViewModel.TeachersView), mode: BindingMode.OneWay);
        FluentControls.Bind(teachers, AutoSuggestBox.TextProperty, nameof(GenerationViewModel.TeacherSearchText));
        // Only typing by the user is written to TeacherSearchText. Text set by the binding or by
        // choosing a suggestion does not loop back into the view model.
        teachers.TextChanged += (_, args) =>
        {
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                vm.TeacherSearchText = teachers.Text;
            }
        };
        teachers.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is ZENVEVAN.Core.Models.Teacher teacher)
            {
                vm.SelectedTeacher = teacher;
            }
        };
        // With a chosen suggestion, that teacher is taken. Otherwise the typed text must equal a
        // FullName ignoring letter case. For example, a name typed in a different case selects
        // that teacher, while a partial name sets SelectedTeacher to null.
        teachers.QuerySubmitted += (_, args) =>
        {
            if (args.ChosenSuggestion is ZENVEVAN.Core.Models.Teacher teacher)
            {
                vm.SelectedTeacher = teacher;
            }
            else
            {
                vm.SelectedTeacher = vm.Teachers.FirstOrDefault(x => string.Equals(x.FullName, args.QueryText, StringComparison.OrdinalIgnoreCase));
            }
        };
        // These controls get the file view model as DataContext because their binding paths name
        // FileManagementViewModel members, which the page-level GenerationViewModel does not have.
        ListView fileList = FluentControls.List(nameof(FileManagementViewModel.Files), nameof(FileManagementViewModel.SelectedFile));
        fileList.DataContext = files;
        Button attachFile = FluentControls.Action("Прикрепить файл", nameof(FileManagementViewModel.BrowseFilesCommand));
        attachFile.DataContext = files;
        Button removeFile = FluentControls.Action("Убрать выбранный файл", nameof(FileManagementViewModel.RemoveSelectedFileCommand));
        removeFile.DataContext = files;
        Button clearFiles = FluentControls.Action("Очистить список", nameof(FileManagementViewModel.ClearAllFilesCommand));
        clearFiles.DataContext = files;
        StackPanel otherUniversity = FluentControls.Stack(
            FluentControls.Input("Название вуза", nameof(GenerationViewModel.CustomUniversityName), false, false),
            FluentControls.Input("Факультет", nameof(GenerationViewModel.CustomFacultyName), false, false),
            FluentControls.Input("Город", nameof(GenerationViewModel.CustomCity), false, false),
            FluentControls.Input("ФИО преподавателя", nameof(GenerationViewModel.ManualTeacherName), false, false),
            FluentControls.Input("Должность преподавателя", nameof(GenerationViewModel.ManualTeacherPosition), false, false));
        // Shows the manual university and teacher fields only when IsOtherUniversity is true. The
        // teacher picker below has its own visibility flag.
        otherUniversity.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Path = new PropertyPath(nameof(GenerationViewModel.IsOtherUniversity)),
            Converter = new BooleanVisibilityConverter()
        });
        teachers.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Path = new PropertyPath(nameof(GenerationViewModel.IsWelreRioUniversity)),
            Converter = new BooleanVisibilityConverter()
        });
        TextBox theme = FluentControls.Input("Тема работы", nameof(GenerationViewModel.Theme), true, false);
        theme.MinHeight = 56;
        theme.MaxHeight = 160;
        // The header is bound so the label of the main text field comes from MainFieldLabel
        // instead of the fixed "Тема работы".
        FluentControls.Bind(theme, TextBox.HeaderProperty, nameof(GenerationViewModel.MainFieldLabel));
        Visible(theme, nameof(GenerationViewModel.ShowMainField));
        Border practice = FluentControls.Card("Практика",
            FluentControls.Input("Вид практики", nameof(GenerationViewModel.PracticeKind), false, false),
            FluentControls.Input("Организация", nameof(GenerationViewModel.PracticeOrganization), false, false));
        Visible(practice, nameof(GenerationViewModel.ShowPracticeFields));
        ProgressBar progress = new() { IsIndeterminate = true };
        Visible(progress, nameof(GenerationViewModel.IsGenerating));

        Border task = FluentControls.Card("Задание",
            ZalsaliaDesign.Columns(
                FluentControls.Choice("Тип работы", nameof(GenerationViewModel.WorkTypes), nameof(GenerationViewModel.SelectedWorkType)),
                FluentControls.Input("Дисциплина", nameof(GenerationViewModel.Discipline), false, false), 600, 1, 1),
            FluentControls.Read(nameof(GenerationViewModel.WorkTypeLoadError)), theme, practice,
            ZalsaliaDesign.Columns(
                FluentControls.Choice("Уровень", nameof(GenerationViewModel.GenerationTiers), nameof(GenerationViewModel.SelectedGenerationTier), "Title"),
                FluentControls.Choice("Условный объём", nameof(GenerationViewModel.GenerationVolumes), nameof(GenerationViewModel.SelectedVolume), "Label"), 600, 1, 1));
        Grid titlePageFields = ZalsaliaDesign.Columns(
            FluentControls.Stack(
                FluentControls.Choice("Вуз", nameof(GenerationViewModel.UniversityOptions), nameof(GenerationViewModel.SelectedUniversity)),
                FluentControls.Input("ФИО студента", nameof(GenerationViewModel.StudentFullName), false, false),
                FluentControls.Input("Группа", nameof(GenerationViewModel.StudentGroup), false, false),
                FluentControls.Input("Направление подготовки", nameof(GenerationViewModel.StudentDirection), false, false)),
            FluentControls.Stack(
                teachers, FluentControls.Read(nameof(GenerationViewModel.TeacherLoadError)), otherUniversity,
                FluentControls.Check("Указывать тему на титульном листе", nameof(GenerationViewModel.IncludeTopicOnTitlePage))),
            700, 1, 1);
        TextBox request = FluentControls.Input("Пожелания к содержанию и плану", nameof(GenerationViewModel.RequestText), true, false);
        request.PlaceholderText = "Например, укажите обязательные разделы и порядок глав";
        request.MinHeight = 88;
        attachFile.HorizontalAlignment = HorizontalAlignment.Stretch;
        _libraryButton = new Button { Content = "Библиотека", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 42 };
        if (library is not null)
        {
            _sources = new(vm, library);
        }

        _libraryButton.Click += async (_, _) => await ShowLibraryAsync();
        Button replacePlanFromFile = new() { Content = "Заменить план работы планом из файла" };
        ToolTipService.SetToolTip(replacePlanFromFile, "В файле напишите «План работы:», затем по одному заголовку на строку. Выбор появится в пожеланиях, где его можно отменить.");
        // Appends the plan-replacement directive as its own line only when no existing line
        // matches it by AttachmentPlanWishes.Matches. TrimEnd drops trailing blank lines before
        // the newline, and TrimStart removes the leading newline when the text was empty. For
        // example, empty text becomes just the directive plus a period, and "Текст\n\n" becomes
        // "Текст\n" followed by the directive and a period.
        replacePlanFromFile.Click += (_, _) =>
        {
            string existing = vm.RequestText ?? string.Empty;
            const string directive = "Замени исходный план планом из вложения";
            if (!existing.Split('\n').Any(line => ZENVEVAN.Core.Documents.AttachmentPlanWishes.Matches(line, directive)))
            {
                vm.RequestText = (existing.TrimEnd() + "\n" + directive + ".").TrimStart('\n');
            }
        };
        StackPanel fileSection = FluentControls.Stack(
            fileList,
            replacePlanFromFile,
            ZalsaliaDesign.Columns(removeFile, clearFiles, 420, 1, 1));
        // Setting DataContext here makes the HasFiles visibility binding resolve against the file
        // view model, so the whole section hides when no files are attached.
        fileSection.DataContext = files;
        Visible(fileSection, nameof(FileManagementViewModel.HasFiles));
        Border materials = FluentControls.Card("Материалы и требования",
            request,
            ZalsaliaDesign.Columns(attachFile, _libraryButton, 420, 1, 1),
            FluentControls.Read(nameof(GenerationViewModel.LibrarySelectionSummary)),
            FluentControls.Read(nameof(GenerationViewModel.AttachmentHint)),
            fileSection,
            ZalsaliaDesign.Details("Методичка и образец", FluentControls.Stack(
            ZalsaliaDesign.Columns(
                FluentControls.Action("Загрузить требования", nameof(GenerationViewModel.AttachRequirementsCommand)),
                FluentControls.Action("Загрузить образец", nameof(GenerationViewModel.AttachSampleCommand)), 460, 1, 1),
            FluentControls.Input("Структура образца", nameof(GenerationViewModel.SampleProfile), true, true),
            FluentControls.Action("Отменить чтение файла", nameof(GenerationViewModel.CancelMaterialCommand)))),
            FluentControls.Read(nameof(GenerationViewModel.MaterialStatus)));
        Expander specifications = ZalsaliaDesign.Details("Точный объём, формат и шаблон",
            FluentControls.Stack(FluentControls.Input("Символы с пробелами (1 800–180 000, вместо условных страниц)", nameof(GenerationViewModel.TargetCharacterText), false, false),
                ZalsaliaDesign.Columns(
                FluentControls.Choice("Формат", nameof(GenerationViewModel.ExportFormats), nameof(GenerationViewModel.SelectedExportFormat)),
                FluentControls.Choice("Шаблон", nameof(GenerationViewModel.Templates), nameof(GenerationViewModel.SelectedTemplate)), 480, 1, 1),
                ZalsaliaDesign.Text("Физическое число страниц зависит от вёрстки.", 14)));
        // The section starts expanded only when a character target is already set, so an existing
        // value is not hidden.
        specifications.IsExpanded = !string.IsNullOrWhiteSpace(vm.TargetCharacterText);

        _generate = new Button { Content = "Сгенерировать работу", HorizontalAlignment = HorizontalAlignment.Stretch };
        ZalsaliaDesign.Primary(_generate);
        // Save mode takes precedence, then buying, then generating. This is the same order
        // UpdateAction uses for the label. Each command is checked with CanExecute before Execute.
        _generate.Click += (_, _) =>
        {
            if (vm.UseSavePrimaryAction)
            {
                if (vm.SaveCommand.CanExecute(null))
                {
                    vm.SaveCommand.Execute(null);
                }
            }
            else if (vm.NeedsBallotPurchase)
            {
                buy();
            }
            else if (vm.GenerateCommand.CanExecute(null))
            {
                vm.GenerateCommand.Execute(null);
            }
        };
        _newWork = FluentControls.Action("Новая работа", nameof(GenerationViewModel.NewWorkCommand));
        _newWork.HorizontalAlignment = HorizontalAlignment.Stretch;

        Expander titlePageDetails = ZalsaliaDesign.Details("Титульный лист · студент и преподаватель", titlePageFields);
        titlePageDetails.IsExpanded = true;
        StackPanel actions = FluentControls.Stack(
            FluentControls.Action("Обновить стоимость и баланс", nameof(GenerationViewModel.RefreshGenerationStateCommand)),
            ZalsaliaDesign.Columns(
                ZalsaliaDesign.Row(FluentControls.Action("Отмена", nameof(GenerationViewModel.CancelCommand)),
                    FluentControls.Action("Повторить", nameof(GenerationViewModel.RegenerateCommand))),
                GenerationStatusDialog.TrackingButton(this, () => vm.FileStatus, vm.CancelCommand), 520, 1, 1));
        // The button is disabled while the callback is awaited, and finally re-enables it even if
        // the callback throws. This prevents overlapping calls from repeated clicks.
        if (recentOperations is not null)
        {
            Button recentOperationsButton = new() { Content = "Последние операции на сервере" };
            recentOperationsButton.Click += async (_, _) =>
            {
                recentOperationsButton.IsEnabled = false;
                try
                {
                    await recentOperations(this);
                }
                finally
                {
                    recentOperationsButton.IsEnabled = true;
                }
            };
            actions.Children.Add(recentOperationsButton);
        }
        StackPanel preparation = FluentControls.Stack(
            task,
            specifications,
            materials,
            titlePageDetails,
            FluentControls.Card("Стоимость и статус",
                ZalsaliaDesign.Text("Баллы списываются до показа проекта. В нём могут остаться замечания и потребоваться дополнительные данные. Ручные изменения и сохранение бесплатны.", 14),
                FluentControls.Read(nameof(GenerationViewModel.EstimatedCostHint)),
                FluentControls.Read(nameof(GenerationViewModel.ReviewRepairQuoteStatus)),
                progress,
                FluentControls.Read(nameof(GenerationViewModel.GenerationStatus)),
                actions));
        _reviewPreview = new(vm) { MinHeight = 400 };
        _savePrevious = FluentControls.Action("Сохранить полученную версию", nameof(GenerationViewModel.SaveCommand));
        Expander result = ZalsaliaDesign.Details("Предпросмотр и работа с результатом",
            FluentControls.Card("Ваша работа",
                FluentControls.Read(nameof(GenerationViewModel.ResultPaymentStatus)),
                FluentControls.Action("Статус генерации", nameof(GenerationViewModel.ShowGenerationStatusCommand)),
                _reviewPreview,
                ZalsaliaDesign.Row(FluentControls.Action("Открыть DOCX", nameof(GenerationViewModel.OpenDocxCommand)),
                    FluentControls.Action("Скачать ZIP", nameof(GenerationViewModel.ExportToZipCommand))),
                _savePrevious,
                FluentControls.Action("Отменить изменение фрагмента", nameof(GenerationViewModel.UndoFragmentCommand))));
        _result = result;
        // When the view model already holds text at construction, the result opens expanded and a
        // scroll is requested. The Loaded handler then performs the scroll.
        if (!string.IsNullOrWhiteSpace(vm.GeneratedText))
        {
            _result.IsExpanded = true;
            _bringResultRequested = true;
            _hasResult = true;
        }
        // BringResult is queued on the dispatcher instead of called directly, so it runs after the
        // current layout work. SizeChanged repeats it while a request is pending, because
        // expanding the result moves and resizes it after its content lays out.
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(BringResult);
        _result.SizeChanged += (_, _) =>
        {
            if (_bringResultRequested) DispatcherQueue.TryEnqueue(BringResult);
        };

        FrameworkElement balanceDisplay = BalanceDisplay.Create(nameof(GenerationViewModel.BallotBalance), showUnit: true);
        Button buyBallots = ZalsaliaDesign.Link("Пополнить баланс", buy);
        Grid balanceLayout = ZalsaliaDesign.Columns(balanceDisplay, buyBallots, 520, 1, 1);
        balanceLayout.RowSpacing = 0;
        // Uses 12 px row spacing when the strip is narrower than 520 px and none otherwise.
        balanceLayout.SizeChanged += (_, e) => balanceLayout.RowSpacing = e.NewSize.Width < 520 ? 12 : 0;
        Border balanceStrip = FluentControls.Card("", balanceLayout);
        StackPanel header = FluentControls.Stack(ZalsaliaDesign.Text("Создание учебной работы", 32, false, true),
            balanceStrip);
        _scroll = ZalsaliaDesign.Canvas(ZalsaliaDesign.BannerHeader(header, nameof(DesktopAssets.QualityWork), 980, 1.7), preparation, result);
        // Any direct interaction with the scroll area cancels a pending automatic scroll to the
        // result.
        _scroll.PointerPressed += (_, _) => _bringResultRequested = false;
        _scroll.PointerWheelChanged += (_, _) => _bringResultRequested = false;
        _scroll.KeyDown += (_, _) => _bringResultRequested = false;
        _scroll.AllowDrop = true;
        // Offers a copy operation only when the drag carries storage items. Other drags are left
        // unhandled.
        _scroll.DragOver += (_, args) =>
        {
            if (args.DataView.Contains(StandardDataFormats.StorageItems))
            {
                args.AcceptedOperation = DataPackageOperation.Copy;
                args.Handled = true;
            }
        };
        // Keeps only StorageFile entries, so folders are skipped, and only those with non-blank,
        // fully qualified paths. These are handed to AddFiles.
        _scroll.Drop += async (_, args) =>
        {
            if (!args.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }

            System.Collections.Generic.IReadOnlyList<Windows.Storage.IStorageItem> items = await args.DataView.GetStorageItemsAsync();
            files.AddFiles(items.OfType<Windows.Storage.StorageFile>()
                .Select(x => x.Path)
                .Where(x => !string.IsNullOrWhiteSpace(x) && Path.IsPathFullyQualified(x)));
        };
        // Row 0 takes the remaining height for the scrolling form, and row 1 sizes to the action
        // bar. The bar therefore stays visible while the form scrolls.
        Grid shell = new();
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.Children.Add(_scroll);
        _actionPriceTitle = ZalsaliaDesign.Text("Оценка стоимости", 14, true, false);
        _actionPrice = ZalsaliaDesign.Text(vm.EstimatedCostSummary, 20, false, false);
        Border actionBar = new()
        {
            Padding = new Thickness(30, 14, 30, 14),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = ZalsaliaDesign.Columns(
                ZalsaliaDesign.Columns(_generate, _newWork, 480, 3, 1),
                FluentControls.Stack(_actionPriceTitle, _actionPrice), 750, 2.7, 1)
        };
        // The callback reloads both brushes from the theme tokens each time it runs. The dark
        // argument is not used.
        ZalsaliaDesign.Surface(actionBar, dark =>
        {
            actionBar.Background = ZalsaliaDesign.Token(actionBar, "ZalsaliaSurfaceBrush");
            actionBar.BorderBrush = ZalsaliaDesign.Token(actionBar, "ZalsaliaBorderBrush");
        });
        Grid.SetRow(actionBar, 1);
        shell.Children.Add(actionBar);
        Content = shell;
        // These three subscriptions are removed in Dispose. The UpdateAction call then brings the
        // bar in line with the view model's initial state.
        vm.PropertyChanged += Changed;
        vm.GenerateCommand.CanExecuteChanged += CommandChanged;
        vm.SaveCommand.CanExecuteChanged += CommandChanged;
        UpdateAction();
    }

    /// <summary>
    /// Runs UpdateAction on every property change, then handles the result cases. Blank
    /// GeneratedText collapses the result, clears both flags and jumps to the top without
    /// animation. Non-blank text expands the result and requests a scroll only during generation or
    /// on first appearance, so later edits do not make the page jump. When IsGenerating turns false
    /// with a request still pending, the scroll is tried again after the final layout.
    /// </summary>
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        UpdateAction();
        if (args.PropertyName == nameof(GenerationViewModel.GeneratedText) && string.IsNullOrWhiteSpace(_vm.GeneratedText))
        {
            _result.IsExpanded = false;
            _hasResult = false;
            _bringResultRequested = false;
            _scroll.ChangeView(null, 0, null, true);
        }
        if (args.PropertyName == nameof(GenerationViewModel.GeneratedText) && !string.IsNullOrWhiteSpace(_vm.GeneratedText))
        {
            _result.IsExpanded = true;
            if (_vm.IsGenerating || !_hasResult)
            {
                _bringResultRequested = true;
            }
            _hasResult = true;
            DispatcherQueue.TryEnqueue(BringResult);
        }
        if (args.PropertyName == nameof(GenerationViewModel.IsGenerating) && !_vm.IsGenerating && _bringResultRequested)
        {
            DispatcherQueue.TryEnqueue(BringResult);
        }
    }

    /// <summary>
    /// Returns early unless the page is loaded, a request is pending and the scroll content is a
    /// UIElement. It finds the result's top within the scroll content, subtracts an 8 px margin and
    /// clamps the value to the scrollable range. For example, Y 1200 with ScrollableHeight 900
    /// gives 900, and Y 5 gives 0. The request is not cleared here, so later size changes keep
    /// following the result until user input clears it.
    /// </summary>
    private void BringResult()
    {
        if (!IsLoaded || !_bringResultRequested || _scroll.Content is not UIElement content)
        {
            return;
        }
        Windows.Foundation.Point point = _result.TransformToVisual(content).TransformPoint(new(0, 0));
        _scroll.ChangeView(null, Math.Min(Math.Max(0, point.Y - 8), _scroll.ScrollableHeight), null, true);
    }

    private void CommandChanged(object? sender, EventArgs args) => UpdateAction();

    /// <summary>
    /// In save mode the button is labelled for saving, enabled by SaveCommand, and the price shows
    /// as free. In buy mode it stays enabled whatever GenerateCommand says; otherwise
    /// GenerateCommand decides. The library button needs a source picker, no generation, no review
    /// work and no open dialog. The separate save button appears only outside save mode with a
    /// result present, so two save actions are not shown together.
    /// </summary>
    private void UpdateAction()
    {
        bool save = _vm.UseSavePrimaryAction;
        _generate.Content = save ? "Сохранить работу" : _vm.NeedsBallotPurchase ? "Докупить баллы" : "Сгенерировать работу";
        _generate.IsEnabled = save ? _vm.SaveCommand.CanExecute(null)
            : _vm.NeedsBallotPurchase || _vm.GenerateCommand.CanExecute(null);
        _actionPriceTitle.Text = save ? "Сохранение" : "Оценка стоимости";
        _actionPrice.Text = save ? "Бесплатно" : _vm.EstimatedCostSummary;
        _libraryButton.IsEnabled = _sources is not null && !_vm.IsGenerating && !_vm.ReviewBusy && _libraryDialog is null;
        _savePrevious.Visibility = !save && !string.IsNullOrWhiteSpace(_vm.GeneratedText)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Repeats the library button's enable conditions in case of a stale click. _libraryDialog is
    /// set and the bar refreshed before awaiting, which disables the button while the dialog is
    /// open. In finally, the shared _sources control is detached from the dialog's ScrollViewer,
    /// because a WinUI element can have only one parent and the same instance is reused next time.
    /// </summary>
    private async Task ShowLibraryAsync()
    {
        if (_sources is null || _libraryDialog is not null || _vm.IsGenerating || _vm.ReviewBusy)
        {
            return;
        }

        // A ContentDialog needs the page's XamlRoot to be shown. RequestedTheme copies the page's
        // actual theme so the dialog matches it.
        ContentDialog dialog = new()
        {
            Title = "Библиотека",
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            CloseButtonText = "Готово",
            DefaultButton = ContentDialogButton.Close,
            Content = new ScrollViewer
            {
                Content = _sources,
                MaxHeight = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };
        _libraryDialog = dialog;
        UpdateAction();
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            ((ScrollViewer)dialog.Content).Content = null;
            _libraryDialog = null;
            UpdateAction();
        }
    }

    /// <summary>
    /// Hides a library dialog that is still open, removes the three view-model handlers added in
    /// the constructor, and disposes the source picker if present and the review preview.
    /// </summary>
    public void Dispose()
    {
        _libraryDialog?.Hide();
        _vm.PropertyChanged -= Changed;
        _vm.GenerateCommand.CanExecuteChanged -= CommandChanged;
        _vm.SaveCommand.CanExecuteChanged -= CommandChanged;
        _sources?.Dispose();
        _reviewPreview.Dispose();
    }

    /// <summary>
    /// Binds the element's visibility to a boolean property at path through
    /// BooleanVisibilityConverter. The path resolves against whatever DataContext the element has
    /// or inherits.
    /// </summary>
    private static void Visible(FrameworkElement element, string path)
    {
        element.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Path = new PropertyPath(path),
            Converter = new BooleanVisibilityConverter()
        });
    }
}

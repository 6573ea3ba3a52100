/*
 * Builds tool pages in code: each page sets a view model as DataContext and lays out cards whose
 * inputs, lists and buttons name its properties and commands as binding-path strings. A renamed
 * view model member is therefore not caught at compile time, and its control stays empty or inert.
 * ToolChoices supplies the combo boxes: one takes its items from a bound collection, the other
 * from fixed NamedValue pairs, and both bind the selection two-way. PresentationPage also owns a
 * viewer that it releases through Dispose.
 */
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Infrastructure.Services;

using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.WinUI.Platform;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;

namespace ZenveVan.WinUI.Views;

/// <summary>
/// One option of a fixed combo box: Value is what the selection writes to the view model, and Name
/// is the text shown. ToolChoices.Values refers to both through nameof, so renaming a member keeps
/// the paths in step.
/// </summary>
public sealed record NamedValue(object Value, string Name);

public static class ToolChoices
{
    /// <summary>
    /// The key argument names the item property written to path, and display names the property
    /// shown. For example, items AnalysisSessions, key Id and display Title write the chosen
    /// session's Id into SelectedAnalysisSessionId.
    /// </summary>
    public static ComboBox ByValue(string label, string items, string path, string key, string display)
    {
        var box = new ComboBox
        {
            Header = label, HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedValuePath = key, DisplayMemberPath = display
        };
        // The list only flows from the view model, while the selection flows both ways.
        FluentControls.Bind(box, ItemsControl.ItemsSourceProperty, items, BindingMode.OneWay);
        FluentControls.Bind(box, Selector.SelectedValueProperty, path, BindingMode.TwoWay);
        return box;
    }
    /// <summary>
    /// Unlike ByValue, the items are the given array itself, set directly and not bound, so the
    /// option list is fixed once the box is built.
    /// </summary>
    public static ComboBox Values(string label, string path, params NamedValue[] values)
    {
        var box = new ComboBox
        {
            Header = label, HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedValuePath = nameof(NamedValue.Value), DisplayMemberPath = nameof(NamedValue.Name), ItemsSource = values
        };
        FluentControls.Bind(box, Selector.SelectedValueProperty, path, BindingMode.TwoWay);
        return box;
    }
}

public sealed class DefensePage : UserControl
{
    public DefensePage(DefensePrepViewModel model)
    {
        DataContext = model;
        // SourceMode selects which of the three source panels below is shown, through the view
        // model's IsFileSource, IsAnalysisSource and IsHistorySource flags.
        var source = ToolChoices.Values("Источник работы", "SourceMode", new NamedValue(DefensePrepSourceMode.File, "Документ"), new NamedValue(DefensePrepSourceMode.GenerationAnalysis, "Анализ документа"), new NamedValue(DefensePrepSourceMode.History, "История работ"));
        var file = FluentControls.Stack(FluentControls.Action("Прикрепить документ", "BrowseFileCommand"), FluentControls.Read("SelectedFilePath", 15));
        var analysis = ToolChoices.ByValue("Анализ", "AnalysisSessions", "SelectedAnalysisSessionId", "Id", "Title");
        var history = ToolChoices.ByValue("Работа", "HistoryEntries", "SelectedHistoryId", "Id", "Theme");
        // Each panel is visible while its flag is true and collapsed otherwise.
        Visible(file, nameof(DefensePrepViewModel.IsFileSource));
        Visible(analysis, nameof(DefensePrepViewModel.IsAnalysisSource));
        Visible(history, nameof(DefensePrepViewModel.IsHistorySource));
        var result = ToolChoices.Values("Результат", "SelectedTab", new NamedValue(DefensePrepResultTab.Questions, "Вопросы"), new NamedValue(DefensePrepResultTab.Answers, "Ответы"), new NamedValue(DefensePrepResultTab.DefenseSpeech1Min, "Речь на минуту"), new NamedValue(DefensePrepResultTab.DefenseSpeech3Min, "Речь на три минуты"), new NamedValue(DefensePrepResultTab.DefenseSpeeches, "Речь для защиты"));
        // Rebinding SelectedValue one-way to SelectedTab makes the box follow the view model,
        // while a user's choice reaches the view model through SelectTabCommand in the handler
        // below.
        FluentControls.Bind(result, Selector.SelectedValueProperty, nameof(DefensePrepViewModel.SelectedTab), BindingMode.OneWay);
        result.SelectionChanged += (_, _) =>
        {
            // The pattern check skips the handler when SelectedItem is null, for example when
            // nothing is selected. The command receives the raw enum value, not the NamedValue.
            if (result.SelectedItem is NamedValue value) model.SelectTabCommand.Execute(value.Value);
        };
        // The questions list, answers list and text box are each shown by their own Show flag, so
        // the chosen tab decides which of them is displayed.
        var questions = FluentControls.List(nameof(DefensePrepViewModel.QuestionItems)); Visible(questions, nameof(DefensePrepViewModel.ShowQuestions));
        var answers = FluentControls.List(nameof(DefensePrepViewModel.AnswerItems)); Visible(answers, nameof(DefensePrepViewModel.ShowAnswers));
        var text = FluentControls.Input("Материалы для защиты", nameof(DefensePrepViewModel.ResultContent), multi: true, readOnly: true); Visible(text, nameof(DefensePrepViewModel.ShowTextResult));
        // The tracking button gets a lambda, so FileStatus is read from the model each time the
        // lambda runs, not captured once at construction.
        Content = ZalsaliaDesign.ToolPage("Подготовка к защите", "Defense", 1, FluentControls.Activity("IsRunning"), SubscriptionPanel.Create(model.Subscription), FluentControls.Card("Материал", source, file, analysis, history, FluentControls.Action("Обновить источники", "LoadSourcesCommand"), FluentControls.Input("Дисциплина", "Discipline"), FluentControls.Input("Тип работы", "WorkType"), FluentControls.Read("CharCountLabel", 15), FluentControls.Input("Предпросмотр", "PreviewText", multi: true, readOnly: true), FluentControls.Action("Подготовить защиту", "PrepareCommand", prominent: true)), FluentControls.Card("Результат", result, questions, answers, text, FluentControls.Action("Пересоздать", "RegenerateCommand"), FluentControls.Action("Сохранить DOCX", "ExportDocxCommand"), GenerationStatusDialog.TrackingButton(this, () => model.FileStatus)));
    }
    /// <summary>
    /// The binding has no Source, so it resolves against the element's DataContext, which here is
    /// the model inherited from the page. BooleanVisibilityConverter turns the bool flag into
    /// Visible or Collapsed.
    /// </summary>
    private static void Visible(FrameworkElement element, string path) => element.SetBinding(UIElement.VisibilityProperty, new Binding { Path = new(path), Converter = new BooleanVisibilityConverter() });
}

public sealed class KnowledgePage : UserControl
{
    public KnowledgePage(KnowledgeBaseViewModel model)
    {
        DataContext = model;
        // The page has three cards: collections (pick, refresh, create), documents of the selected
        // collection (list, add) and search with answer mode. SelectedCollection is passed through
        // nameof, and the other paths are plain strings.
        Content = ZalsaliaDesign.ToolPage("База знаний", "Education", 2, FluentControls.Activity("IsBusy"), SubscriptionPanel.Create(model.Subscription),
            FluentControls.Card("Коллекции", FluentControls.Choice("Коллекция", "Collections", nameof(KnowledgeBaseViewModel.SelectedCollection), "Name"), FluentControls.Action("Обновить коллекции", "LoadCollectionsCommand"), FluentControls.Input("Название новой коллекции", "NewCollectionName"), FluentControls.Action("Создать коллекцию", "CreateCollectionCommand")),
            FluentControls.Card("Документы", FluentControls.List("Documents", null, "Title"), FluentControls.Input("Название документа", "NewDocumentTitle"), FluentControls.Input("Текст документа", "NewDocumentText", multi: true), FluentControls.Action("Добавить документ", "AddDocumentCommand")),
            FluentControls.Card("Поиск и ответы", FluentControls.Input("Вопрос или поисковый запрос", "SearchQuery", multi: true), FluentControls.Action("Найти в документах", "SearchCommand"), ToolChoices.Values("Подробность ответа", "AnswerMode", new NamedValue(KnowledgeAnswerMode.Concise, "Кратко"), new NamedValue(KnowledgeAnswerMode.Detailed, "Подробно")), FluentControls.Read("AnswerModeHint", 15), FluentControls.Action("Ответить по документам", "AskCommand", prominent: true), FluentControls.List("SearchResults", null, "Snippet"), FluentControls.Input("Ответ", "ChatAnswer", multi: true, readOnly: true)));
    }
}
/// <summary>
/// The page owns _viewer and implements IDisposable only to forward Dispose to it, so whoever
/// creates the page must dispose it.
/// </summary>
public sealed class PresentationPage : UserControl, IDisposable
{
    private readonly PresentationViewer _viewer;
    public PresentationPage(PresentationWizardViewModel model, IAssistantWorkflowOrchestrator? api = null)
    {
        // The DataContext is the Composer, not the wizard model, so every string path below
        // resolves against the Composer. Subscription is handed over explicitly from the outer
        // model.
        DataContext = model.Composer;
        var wizard = FluentControls.Stack(FluentControls.Choice("Из истории", "HistoryItems", "SelectedHistory", "Theme"),
            FluentControls.Action("Загрузить ещё", "LoadHistoryCommand"), FluentControls.Action("Прикрепить документ", "BrowseFileCommand"),
            FluentControls.Read("SourceLabel", 15), ZalsaliaDesign.Details("Материал исходной работы", FluentControls.Input("Предпросмотр", "PreviewText", multi: true, readOnly: true)),
            FluentControls.Input("Тема презентации", "Theme"), FluentControls.Input("Количество слайдов (3–30)", "SlideCount"), FluentControls.Choice("Длительность защиты", "SpeechDurations", "DefenceMinutes", null));
        // Each child deriving from Control gets IsEnabled bound to CanEdit, which locks the inputs
        // while editing is not allowed. Children that are not Controls are skipped by OfType and
        // stay enabled. ToList is needed because ForEach is a List method.
        wizard.Children.OfType<Control>().ToList().ForEach(control => FluentControls.Bind(control, Control.IsEnabledProperty, "CanEdit", BindingMode.OneWay));
        ((FrameworkElement)wizard.Children[^1]).Visibility = model.Composer.IsPlus ? Visibility.Visible : Visibility.Collapsed;
        var left = FluentControls.Stack(FluentControls.Card("Параметры презентации", wizard),
            FluentControls.Card("Создание презентации", FluentControls.Read("PriceLabel", 15), FluentControls.Action("Рассчитать стоимость", "EstimateCommand"), FluentControls.Action("Создать презентацию", "GenerateCommand", prominent: true),
                FluentControls.Action("Отменить ожидание", "CancelCommand"), GenerationStatusDialog.TrackingButton(this, () => model.Composer.FileStatus, model.Composer.CancelCommand), FluentControls.Activity("IsBusy"), FluentControls.Read("Status", 15)),
            SubscriptionPanel.Create(model.Subscription));
        // The viewer shares the Composer with the page and receives the optional api, which may be
        // null.
        _viewer = new PresentationViewer(model.Composer, api);
        var right = FluentControls.Stack(_viewer,
            FluentControls.Card("Экспорт результата", FluentControls.Action("Сохранить PowerPoint", "ExportPptxCommand", prominent: true), FluentControls.Action("Новая версия", "NewVersionCommand")),
            ZalsaliaDesign.Details("Речь для защиты", FluentControls.Stack(FluentControls.Input("Текст речи", "SpeechText", multi: true, readOnly: true), FluentControls.Action("Сохранить речь", "ExportSpeechCommand"))));
        // The heading badge is also fixed from IsPlus at construction.
        Content = ZalsaliaDesign.Canvas(ZalsaliaDesign.ToolHeading("Создание презентации", "Выберите готовую работу или прикрепите документ. Настройте тему и количество слайдов.", "Defense", model.Composer.IsPlus ? "PLUS" : "Презентации", true),
            ZalsaliaDesign.Columns(left, right, 960, 1, 1.4));
    }
    public void Dispose() => _viewer.Dispose();
}

public sealed class ResumePage : UserControl
{
    /// <summary>
    /// Each experience entry edits Title, Company, Period and Description through TwoWay bindings
    /// with PropertyChanged triggers, so every keystroke updates the item object. Only the default
    /// XAML namespace is declared, so the template cannot use x: prefixes.
    /// </summary>
    private const string ExperienceTemplateXaml = "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='0,8'><TextBox Header='Должность' Text='{Binding Title,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/><TextBox Header='Компания' Text='{Binding Company,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/><TextBox Header='Период' Text='{Binding Period,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/><TextBox Header='Обязанности и достижения' Text='{Binding Description,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}' AcceptsReturn='True' TextWrapping='Wrap'/></StackPanel></DataTemplate>";
    private const string EducationTemplateXaml = "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='0,8'><TextBox Header='Учебное заведение' Text='{Binding Institution,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/><TextBox Header='Степень и специальность' Text='{Binding Degree,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/><TextBox Header='Период' Text='{Binding Period,Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}'/></StackPanel></DataTemplate>";

    public ResumePage(ResumeViewModel model)
    {
        DataContext = model;
        // XamlReader.Load parses the template string each time a page is built, and a malformed
        // string throws here. Bindings inside the template resolve against each list item, not the
        // page model.
        var experience = FluentControls.List("ExperienceItems"); experience.ItemTemplate = (DataTemplate)XamlReader.Load(ExperienceTemplateXaml);
        var education = FluentControls.List("EducationItems"); education.ItemTemplate = (DataTemplate)XamlReader.Load(EducationTemplateXaml);
        // The profile card holds name, role, summary, skills, the cover-letter switch and a fixed
        // choice between the Classic and Modern templates.
        var left = FluentControls.Card("Профиль", FluentControls.Input("ФИО", "FullName"), FluentControls.Input("Желаемая должность", "TargetRole"), FluentControls.Input("О себе", "Summary", multi: true), FluentControls.Input("Навыки", "Skills", multi: true), FluentControls.Check("Создать сопроводительное письмо", "IncludeCoverLetter"),
            ToolChoices.Values("Шаблон", "Template", new NamedValue(ResumeTemplate.Classic, "Классический"), new NamedValue(ResumeTemplate.Modern, "Современный")));
        var experienceCard = FluentControls.Card("Опыт работы", experience, FluentControls.Action("Добавить опыт работы", "AddExperienceCommand"));
        var educationCard = FluentControls.Card("Образование", education, FluentControls.Action("Добавить образование", "AddEducationCommand"));
        var right = FluentControls.Card("Результат", FluentControls.Action("Создать резюме", "GenerateCommand", prominent: true), FluentControls.Input("Предпросмотр", "LivePreviewMarkdown", multi: true, readOnly: true),
            FluentControls.Input("Резюме", "GeneratedResumeMarkdown", multi: true, readOnly: true), FluentControls.Input("Сопроводительное письмо", "CoverLetterMarkdown", multi: true, readOnly: true),
            FluentControls.Action("Сохранить DOCX", "ExportDocxCommand"), GenerationStatusDialog.TrackingButton(this, () => model.FileStatus));
        // The layout stacks the heading, the activity indicator bound to IsTaskRunning and the
        // subscription panel. Below them come the profile and result cards side by side, then the
        // experience and education cards side by side.
        Content = ZalsaliaDesign.Canvas(ZalsaliaDesign.ToolHeading("Резюме", "Соберите опыт, образование и навыки в профессиональный документ.", "Resume", null, false), FluentControls.Activity("IsTaskRunning"),
            SubscriptionPanel.Create(model.Subscription), ZalsaliaDesign.Columns(left, right, 900, 1, 1), ZalsaliaDesign.Columns(experienceCard, educationCard, 900, 1, 1));
    }
}

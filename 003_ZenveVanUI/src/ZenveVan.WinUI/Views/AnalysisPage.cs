/*
 * Builds the document-analysis screen over a DocumentAnalysisViewModel, wiring every control by
 * property or command name so that the page's DataContext decides what each one shows or runs. A
 * fixed tab strip holds the results: an editable summary plus six list tabs. It sits inside a tool
 * page with a busy indicator, the subscription panel, a card for picking and previewing the source
 * file, and a card of export and follow-up actions.
 */
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Desktop.ViewModels.Assistant;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

public sealed class AnalysisPage : UserControl
{
    public AnalysisPage(DocumentAnalysisViewModel model)
    {
        DataContext = model;
        // The add-tab button is hidden and every tab is created non-closable, so the set of result
        // tabs is fixed.
        var tabs = new TabView { IsAddTabButtonVisible = false };
        tabs.TabItems.Add(new TabViewItem { Header = "Обзор", IsClosable = false, Content = FluentControls.Input("Краткое содержание", nameof(model.Summary), true, true) });
        // Each (header, property) pair becomes one list tab bound to that collection, so a new
        // result section needs only one more pair here.
        foreach (var (header, property) in new[] { ("Основные положения", nameof(model.ThesisItems)), ("Сильные стороны", nameof(model.StrengthsItems)), ("Слабые стороны", nameof(model.WeaknessesItems)), ("Замечания", nameof(model.RemarksItems)), ("Рекомендации", nameof(model.SuggestionsItems)), ("Вопросы преподавателя", nameof(model.TeacherQuestionsItems)) })
            tabs.TabItems.Add(new TabViewItem { Header = header, IsClosable = false, Content = FluentControls.List(property) });
        // The status button receives a delegate rather than a value, so it reads FileStatus from
        // the model at the moment it needs it.
        Content = ZalsaliaDesign.ToolPage("Анализ документов", "Documents", 1,
            FluentControls.Activity(nameof(model.IsAnalyzing)), SubscriptionPanel.Create(model.Subscription),
            FluentControls.Card("Исходный документ", FluentControls.Action("Прикрепить документ", nameof(model.BrowseFileCommand)), FluentControls.Read(nameof(model.SelectedFilePath), 15), FluentControls.Read(nameof(model.CharCountLabel), 15), FluentControls.Input("Предпросмотр материала", nameof(model.PreviewText), true, true), FluentControls.Action("Анализировать", nameof(model.AnalyzeCommand), true)),
            FluentControls.Card("Результат анализа", tabs, FluentControls.Action("Сохранить DOCX", nameof(model.ExportDocxCommand)), FluentControls.Action("Сохранить Markdown", nameof(model.ExportMarkdownCommand)), GenerationStatusDialog.TrackingButton(this, () => model.FileStatus), FluentControls.Action("Подготовить защиту по анализу", nameof(model.OpenDefensePrepCommand))));
    }
}

/*
 * Builds the practice document wizard for a PracticeWizardViewModel as four step cards on a single
 * page. Which card shows depends on the model's IsStudentStep, IsOrganizationStep,
 * IsParametersStep and IsResultsStep flags, each tied to visibility through the Visible helper.
 * The step title and the Back, Continue and Create buttons are never hidden, so step order and
 * when generation may run are left to the commands they name.
 */
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.WinUI.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace ZenveVan.WinUI.Views;

/// <summary>Представление практики и создания проекта документов.</summary>
public sealed class PracticePage : UserControl
{
    public PracticePage(PracticeWizardViewModel model)
    {
        DataContext = model;
        var student = FluentControls.Card("Данные студента",
            FluentControls.Input("ФИО", "StudentFullName"),
            FluentControls.Input("Группа", "StudentGroup"),
            FluentControls.Input("Направление подготовки", "Specialty"));
        // The card stays hidden unless IsStudentStep is true. The four step flags are bound
        // independently, so if the model sets two of them at once, both cards show together.
        Visible(student, "IsStudentStep");
        var organization = FluentControls.Card("Организация",
            FluentControls.Input("Название", "Organization"),
            FluentControls.Input("Руководитель", "SupervisorName"),
            FluentControls.Input("Должность руководителя", "SupervisorTitle"),
            FluentControls.Input("Период практики", "Period"));
        Visible(organization, "IsOrganizationStep");
        var parameters = FluentControls.Card("Параметры отчёта",
            FluentControls.Input("Тема", "Theme", multiline: true),
            FluentControls.Input("Примечания", "Notes", multiline: true),
            FluentControls.Check("Отчёт", "IncludeReport"), FluentControls.Check("Дневник", "IncludeDiary"),
            FluentControls.Check("Характеристика", "IncludeCharacteristic"), FluentControls.Check("Задание на практику", "IncludeAssignment"));
        Visible(parameters, "IsParametersStep");
        // Shows the generated texts. Each DiaryEntries item is displayed by its Content member
        // rather than by the item itself.
        var results = FluentControls.Card("Результат", FluentControls.Input("Отчёт", "ReportText", true, true),
            FluentControls.List("DiaryEntries", textProperty: "Content"),
            FluentControls.Input("Характеристика", "CharacteristicText", true, true),
            FluentControls.Input("Задание", "AssignmentText", true, true));
        Visible(results, "IsResultsStep");
        Content = ZalsaliaDesign.ToolPage("Практика", "Practice", 3,
            FluentControls.Activity("IsTaskRunning"),
            SubscriptionPanel.Create(model.Subscription),
            FluentControls.Read("StepTitle", 22), student, organization, parameters,
            FluentControls.Action("Назад", "PreviousStepCommand"), FluentControls.Action("Продолжить", "NextStepCommand", true),
            FluentControls.Action("Создать материалы", "GenerateCommand", true), results);
    }

    /// <summary>
    /// The binding has no Source, so it reads the path from the element's inherited DataContext,
    /// which is the page's model. Each call creates a new BooleanVisibilityConverter to turn the
    /// flag into a Visibility value.
    /// </summary>
    private static void Visible(FrameworkElement element, string path)
        => element.SetBinding(UIElement.VisibilityProperty, new Binding { Path = new PropertyPath(path), Converter = new BooleanVisibilityConverter() });
}

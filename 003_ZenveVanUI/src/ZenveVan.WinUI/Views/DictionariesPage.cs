/*
 * Builds the reference-data page over a DictionariesManagementViewModel, with a refresh action and
 * two cards. The teachers card has a university choice, a teacher list, edit fields and actions to
 * propose an addition, a correction or a removal; the work-types card follows the same pattern.
 */
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

public sealed class DictionariesPage : UserControl
{
    public DictionariesPage(ZenveVan.Desktop.ViewModels.DictionariesManagementViewModel model)
    {
        DataContext = model;
        // Every binding target here is a view-model member name passed as a string. If a member of
        // DictionariesManagementViewModel is renamed, the matching string here must change too,
        // because the compiler does not check these names.
        Content = ZalsaliaDesign.ToolPage("Справочники", "Education", 1,
            FluentControls.Action("Обновить справочники", "RefreshCommand"),
            FluentControls.Card("Преподаватели", FluentControls.Choice("Вуз", "UniversityOptions", "TeacherUniversity"), FluentControls.List("Teachers", "SelectedTeacher", "FullName"), FluentControls.Input("ФИО преподавателя", "TeacherFullName"), FluentControls.Input("Должность", "TeacherPosition"), FluentControls.Input("Факультет", "TeacherFaculty"), FluentControls.Action("Предложить преподавателя", "AddTeacherCommand", true), FluentControls.Action("Предложить исправление", "UpdateTeacherCommand"), FluentControls.Action("Предложить удаление", "DeleteTeacherCommand")),
            FluentControls.Card("Типы работ", FluentControls.List("WorkTypes", "SelectedWorkType", "Name"), FluentControls.Input("Название", "WorkTypeName"), FluentControls.Input("Структура работы", "WorkTypeStructure", true), FluentControls.Action("Предложить тип работы", "AddWorkTypeCommand", true), FluentControls.Action("Предложить исправление", "UpdateWorkTypeCommand"), FluentControls.Action("Предложить удаление", "DeleteWorkTypeCommand")));
    }
}

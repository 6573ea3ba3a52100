/*
 * Builds the mentor chat screen over a MentorChatViewModel. It has cards for the study profile,
 * thread selection, the conversation with a draft box and quick actions, and an editable plan.
 * Every control binds by property or command name against the page's DataContext. Thread choice,
 * message list and plan text all come from the view model, so the page itself holds no state.
 */
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Desktop.ViewModels.Assistant;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

public sealed class MentorPage : UserControl
{
    public MentorPage(MentorChatViewModel model)
    {
        DataContext = model;
        var actions = FluentControls.Stack();
        // All three quick-action buttons run the same QuickActionCommand; only the
        // CommandParameter string tells the command which action was chosen.
        foreach (var (title, parameter) in new[] { ("Объяснить тему", "explain"), ("Подготовиться к экзамену", "prepare"), ("Составить план", "plan") })
        {
            var button = FluentControls.Action(title, nameof(model.QuickActionCommand));
            button.CommandParameter = parameter;
            actions.Children.Add(button);
        }
        // The thread picker shows each thread's Title and writes the pick to SelectedThread. The
        // message list shows each message's Text property.
        Content = ZalsaliaDesign.ToolPage("AI-наставник", "Mentor", 1,
            FluentControls.Activity(nameof(model.IsBusy)), SubscriptionPanel.Create(model.Subscription),
            FluentControls.Card("Учебный профиль", FluentControls.Input("Вуз", nameof(model.University)), FluentControls.Input("Направление подготовки", nameof(model.Specialty)), FluentControls.Input("Дисциплины", nameof(model.Disciplines), true), FluentControls.Action("Сохранить профиль", nameof(model.SaveProfileCommand))),
            FluentControls.Card("Диалоги", FluentControls.Choice("Диалог", nameof(model.Threads), nameof(model.SelectedThread), "Title"), FluentControls.Action("Обновить", nameof(model.LoadThreadsCommand)), FluentControls.Action("Новый диалог", nameof(model.NewThreadCommand))),
            FluentControls.Card("Общение", FluentControls.List(nameof(model.Messages), null, "Text"), FluentControls.Input("Ваше сообщение", nameof(model.DraftMessage), true), FluentControls.Action("Отправить", nameof(model.SendMessageCommand), true), actions),
            FluentControls.Card("Учебный план", FluentControls.Input("План", nameof(model.PlanMarkdown), true, true)));
    }
}

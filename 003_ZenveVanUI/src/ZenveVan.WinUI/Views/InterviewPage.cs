/*
 * Builds the interview practice screen for an InterviewViewModel entirely in code. The model
 * becomes the page's DataContext. The controls created here name its members as strings, so the
 * settings card and the answer box are tied to model members. Starting the interview and moving to
 * the next question are left to the StartCommand and NextCommand members named on the two action
 * buttons.
 */
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.WinUI.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace ZenveVan.WinUI.Views;

/// <summary>Представление учебного собеседования.</summary>
public sealed class InterviewPage : UserControl
{
    public InterviewPage(InterviewViewModel model)
    {
        // The string names passed below refer to members of this model, so each must match one
        // exactly. A misspelt name is not caught at compile time.
        DataContext = model;
        // Track, Level and Mode name the model members these choice groups are tied to. Each
        // NamedValue pairs an enum value with the Russian label displayed for it, so changing a
        // label does not change the value.
        var tracks = ToolChoices.Values("Направление", "Track",
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Programming, "Программирование"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Management, "Менеджмент"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.GeneralKnowledge, "Общие вопросы"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Economics, "Экономика"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Law, "Право"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Marketing, "Маркетинг"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewTrack.Custom, "Своё направление"));
        var levels = ToolChoices.Values("Уровень", "Level",
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewLevel.Basic, "Начальный"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewLevel.Standard, "Средний"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewLevel.Advanced, "Продвинутый"));
        var modes = ToolChoices.Values("Формат", "Mode",
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewMode.QuestionAndAnswer, "Вопросы и ответы"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewMode.Test, "Тест"),
            new NamedValue(ZENVEVAN.Core.DTO.Assistant.InterviewMode.Simulation, "Симуляция собеседования"));

        var history = FluentControls.List("Messages");
        // The markup is parsed at run time, so invalid XAML throws only when the page is
        // constructed. The default presentation namespace must be declared for XamlReader to
        // resolve DataTemplate. Every item in Messages needs Text and ReferenceAnswer members, and
        // the reference answer starts hidden inside a collapsed expander.
        history.ItemTemplate = (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='0,12'><TextBlock Text='{Binding Text}' TextWrapping='Wrap'/><Expander Header='Пример ответа'><TextBlock Text='{Binding ReferenceAnswer}' TextWrapping='Wrap'/></Expander></StackPanel></DataTemplate>");

        // Arguments after the titles appear in page order: the busy indicator, the subscription
        // panel for model.Subscription, the preparation settings, and then the running interview
        // with its progress label, message history and answer box.
        Content = ZalsaliaDesign.ToolPage("Собеседования", "Interview", 1,
            FluentControls.Activity("IsTaskRunning"),
            SubscriptionPanel.Create(model.Subscription),
            FluentControls.Card("Параметры подготовки", tracks, FluentControls.Input("Своё направление", "CustomTrack"),
                levels, modes, FluentControls.Input("Количество вопросов", "QuestionCount"),
                FluentControls.Input("Дополнительный контекст", "TrackContext", multiline: true),
                FluentControls.Action("Начать собеседование", "StartCommand", accent: true)),
            FluentControls.Card("Собеседование", FluentControls.Read("ProgressLabel", 15), history,
                FluentControls.Input("Ваш ответ", "UserAnswer", multiline: true),
                FluentControls.Action("Следующий вопрос", "NextCommand", accent: true)));
    }
}

/*
 * Builds the support page over a ModerationContactViewModel. A compose card lets the user pick a
 * message type, write text and send it, and a history card lists past requests with their status
 * and replies. A busy indicator is tied to IsSending.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace ZenveVan.WinUI.Views;

public sealed class SupportPage : UserControl
{
    public SupportPage(ZenveVan.Desktop.ViewModels.ModerationContactViewModel model)
    {
        DataContext = model;
        var list = FluentControls.List("HistoryItems");
        // Each history entry shows its Title, StatusLabel, Body and Reply. The template is parsed
        // from XAML when the page is constructed.
        list.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='8' Margin='0,12'><TextBlock Text='{Binding Title}' FontWeight='SemiBold'/><TextBlock Text='{Binding StatusLabel}'/><TextBlock Text='{Binding Body}' TextWrapping='Wrap'/><TextBlock Text='{Binding Reply}' TextWrapping='Wrap'/></StackPanel></DataTemplate>");
        Content = ZalsaliaDesign.ToolPage("Поддержка", "Interview", 1,
            FluentControls.Activity("IsSending"),
            FluentControls.Card("Обращение", ToolChoices.Values("Тема обращения", "SelectedType", new[] {
                new NamedValue(ZENVEVAN.Core.Models.Moderation.ModerationMessageType.Complaint, "Сообщить об ошибке"),
                new NamedValue(ZENVEVAN.Core.Models.Moderation.ModerationMessageType.SystemFeedback, "Предложить улучшение"),
                new NamedValue(ZENVEVAN.Core.Models.Moderation.ModerationMessageType.Conversation, "Обратная связь"),
                new NamedValue(ZENVEVAN.Core.Models.Moderation.ModerationMessageType.Question, "Вопрос модератору") }), FluentControls.Input("Ваше сообщение", "Message", true), FluentControls.Action("Отправить", "SendCommand", true)),
            FluentControls.Card("История обращений", FluentControls.Read("HistoryHint"), FluentControls.Action("Обновить историю", "RefreshHistoryCommand"), list));
    }
}

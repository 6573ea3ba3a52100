/*
 * Builds the balance screen over a BallotViewModel. A selector bar swaps one ContentControl
 * between three views that are built once up front: an overview with the balance, a refresh action
 * and the transaction history, an optional subscription view, and a purchase card. Tab changes
 * reuse these instances and never rebuild them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace ZenveVan.WinUI.Views;

public sealed class BallotPage : UserControl
{
    public BallotPage(ZenveVan.Desktop.ViewModels.BallotViewModel model, ZenveVan.Desktop.ViewModels.SubscriptionViewModel? subscription = null)
    {
        DataContext = model;
        var history = FluentControls.List("Transactions");
        // The template shows each transaction's Reason, Amount and Timestamp. The XAML is parsed
        // at construction, so a malformed string throws when the page is created.
        history.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='4' Margin='0,8'><TextBlock Text='{Binding Reason}' TextWrapping='Wrap'/><TextBlock Text='{Binding Amount}' FontWeight='SemiBold'/><TextBlock Text='{Binding Timestamp}'/></StackPanel></DataTemplate>");
        var overview = FluentControls.Stack(
            BalanceDisplay.Create("BallotBalance", () => { if (model.BuyBallotsCommand.CanExecute(null)) model.BuyBallotsCommand.Execute(null); }),
            FluentControls.Action("Обновить баланс", "RefreshBalanceCommand"),
            FluentControls.Card("История операций", FluentControls.Action("Загрузить историю", "ShowHistoryCommand"), history));
        var purchase = FluentControls.Card("Пополнение баланса",
            ZalsaliaDesign.Text("Выберите пакет баллов или тариф. Актуальные цены и доступность загрузятся с сервера.", 16, true, false),
            FluentControls.Action("Выбрать предложение", "BuyBallotsCommand", true));
        var tabs = ZalsaliaDesign.Sections();
        var overviewTab = new SelectorBarItem { Text = "Баланс" };
        var planTab = new SelectorBarItem { Text = "Подписка" };
        var buyTab = new SelectorBarItem { Text = "Пополнение" };
        tabs.Items.Add(overviewTab);
        // Without a subscription model the plan tab is never added, so the bar shows only the
        // balance and purchase tabs.
        if (subscription is not null) tabs.Items.Add(planTab);
        tabs.Items.Add(buyTab);
        var body = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var planView = subscription is null ? null : new SubscriptionPage(subscription);
        // Any selection that is neither the overview nor the plan tab, including no selection,
        // shows the purchase card.
        tabs.SelectionChanged += (_, _) => body.Content = tabs.SelectedItem == overviewTab ? overview : tabs.SelectedItem == planTab ? planView : purchase;
        // The selection is set after the handler is attached, so the handler fills body with the
        // overview on the first pass.
        tabs.SelectedItem = overviewTab;
        Content = ZalsaliaDesign.Canvas(ZalsaliaDesign.Heading("Баланс", "Отслеживайте баллы, расходы и состояние подписки."), FluentControls.Activity("IsProcessingPurchase"), tabs, body);
    }
}

/*
 * Builds the subscription screen over a SubscriptionViewModel as a stack of three cards: plan
 * status with refresh, upgrade and cancel actions; per-operation usage; and transaction history.
 * The two list item templates are parsed from XAML strings at runtime, so their binding paths name
 * properties of the list items rather than of the view model.
 */
using ZenveVan.Desktop.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace ZenveVan.WinUI.Views;

public sealed class SubscriptionPage : UserControl
{
    public SubscriptionPage(SubscriptionViewModel model)
    {
        DataContext = model;
        var usage = FluentControls.List(nameof(model.UsageItems));
        // Each usage item shows its name, its usage label and a progress bar. Maximum is 100, so
        // ProgressPercent is read as a percentage: 50 fills half the bar.
        usage.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='6' Margin='0,8'><TextBlock Text='{Binding DisplayName}' FontWeight='SemiBold'/><TextBlock Text='{Binding UsageLabel}'/><ProgressBar Value='{Binding ProgressPercent}' Maximum='100'/></StackPanel></DataTemplate>");
        var transactions = FluentControls.List(nameof(model.Transactions));
        // Each transaction item shows its type, creation time, amount and wrapped details in that
        // order.
        transactions.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Spacing='4' Margin='0,8'><TextBlock Text='{Binding TypeLabel}' FontWeight='SemiBold'/><TextBlock Text='{Binding CreatedAtLabel}'/><TextBlock Text='{Binding AmountLabel}'/><TextBlock Text='{Binding Details}' TextWrapping='Wrap'/></StackPanel></DataTemplate>");
        // Unlike the tool pages, the cards are stacked directly with no busy indicator or
        // subscription gate panel.
        Content = FluentControls.Stack(
            FluentControls.Card("Подписка", FluentControls.Read(nameof(model.PlanLabel), 22), FluentControls.Read(nameof(model.StatusLabel), 15), FluentControls.Read(nameof(model.PeriodEndLabel), 15), FluentControls.Read(nameof(model.NextBillingLabel), 15), FluentControls.Action("Обновить подписку", nameof(model.RefreshCommand)), FluentControls.Action("Выбрать тариф", nameof(model.UpgradeCommand), true), FluentControls.Action("Отключить продление", nameof(model.CancelCommand))),
            FluentControls.Card("Доступные операции", usage),
            FluentControls.Card("История подписки", transactions));
    }
}

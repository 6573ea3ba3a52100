/*
 * Builds the reusable subscription gate card that the tool pages embed. The card binds to a
 * SubscriptionGatePresenter and has a heading with a badge, plus status, usage and renewal lines
 * and a subscribe button. The presenter's flags control whether the card and the button are
 * visible, and the button's label comes from the presenter.
 */
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.WinUI.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace ZenveVan.WinUI.Views;

public static class SubscriptionPanel
{
    public static FrameworkElement Create(SubscriptionGatePresenter state)
    {
        var subscribe = FluentControls.Action("Оформить подписку", nameof(state.SubscribeCommand), true);
        // The button's static text is replaced by a one-way binding to SubscribeButtonLabel, so
        // the presenter decides the label.
        FluentControls.Bind(subscribe, ContentControl.ContentProperty, nameof(state.SubscribeButtonLabel), BindingMode.OneWay);
        subscribe.SetBinding(UIElement.VisibilityProperty, new Binding { Path = new PropertyPath(nameof(state.ShowSubscribeButton)), Converter = new BooleanVisibilityConverter() });
        var info = FluentControls.Stack(FluentControls.Read(nameof(state.StatusLine), 15), FluentControls.Read(nameof(state.UsageLine), 15), FluentControls.Read(nameof(state.LimitRenewalSummary), 15), subscribe);
        info.Spacing = 4;
        var heading = FluentControls.Stack(ZalsaliaDesign.Text("Доступ по подписке", 18, semibold: true), FluentControls.Read(nameof(state.BadgeLabel), 15));
        heading.Spacing = 4;
        var panel = FluentControls.Card(string.Empty, ZalsaliaDesign.Columns(heading, info, 680, 1, 2));
        panel.Padding = new(18, 12, 18, 12);
        // The card's DataContext is set to the presenter, so every binding inside it resolves
        // against the gate state and not against the host page's view model.
        panel.DataContext = state;
        // The whole card collapses when ShowSubscriptionPanel is false, so pages embed it without
        // checking the flag themselves.
        panel.SetBinding(UIElement.VisibilityProperty, new Binding { Path = new PropertyPath(nameof(state.ShowSubscriptionPanel)), Converter = new BooleanVisibilityConverter() });
        return panel;
    }
}

/*
 * Builds the home screen in code: a banner with a welcome line and a large create button, a grid
 * of four navigation tiles, a recent-works list, and a side column with balance and plan cards.
 * Every clickable element calls the navigate callback supplied by the caller with a route, so this
 * page never switches screens itself. Bindings are made by property name, and they resolve against
 * the home model set as the page's DataContext unless a card is given its own. The balance and
 * plan cards are pointed at the ballot and subscription models instead. The tile grid re-lays
 * itself on resize, switching between four columns and two.
 */
using ZENVEVAN.Core.Navigation;
using ZenveVan.Desktop.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;

namespace ZenveVan.WinUI.Views;

public sealed class HomePage : UserControl
{
    public HomePage(HomeViewModel model, SubscriptionViewModel subscription, BallotViewModel ballots, Action<AppRoute> navigate)
    {
        // Set before the bound reads below are created, so they inherit the home model as their
        // source.
        DataContext = model;
        var title = FluentControls.Read(nameof(HomeViewModel.WelcomeTitle), 15);
        var create = ZalsaliaDesign.Link("Создать работу                                      →", () => navigate(AppRoute.NewWork));
        ZalsaliaDesign.Primary(create);
        create.MinHeight = 88; create.FontSize = 23;
        // Three columns: a 56px icon tile (column 0 by default), the star-sized text block, and a
        // 32px arrow.
        var createContent = new Grid { ColumnSpacing = 18 };
        createContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        createContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        createContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        createContent.Children.Add(ZalsaliaDesign.IconTile("\uE8A5", "#FFFFFF", "#A366FF"));
        var createText = FluentControls.Stack(
            new TextBlock { Text = "Создать работу", FontSize = 23, FontWeight = FontWeights.SemiBold, Foreground = ZalsaliaDesign.Brush("#FFFFFF") },
            new TextBlock { Text = "Курсовая, дипломная, реферат и другие", FontSize = 15, Foreground = ZalsaliaDesign.Brush("#F0E5FF"), TextWrapping = TextWrapping.Wrap });
        createText.Spacing = 5;
        createContent.Children.Add(createText);
        Grid.SetColumn(createText, 1);
        var createArrow = ZalsaliaDesign.Icon("\uE72A", "#FFFFFF", 22);
        createContent.Children.Add(createArrow);
        Grid.SetColumn(createArrow, 2);
        // Replaces the text label given to Link with this composite grid, and Stretch lets the
        // grid fill the button's width.
        create.Content = createContent;
        create.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The content is now a grid rather than a string, so the accessible name is set
        // explicitly.
        AutomationProperties.SetName(create, "Создать работу");
        var banner = ZalsaliaDesign.BannerHeader(FluentControls.Stack(title, ZalsaliaDesign.Heading("Ваш помощник в учёбе ✨", "Создавайте учебные работы, решайте сложные задачи и работайте с надёжными источниками.", null), create), "ContinueLearning", 960, 1.5);
        var tools = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        for (var i = 0; i < 4; i++) tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tools.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Each tuple holds the route, title, description, glyph and the two colors passed to
        // IconTile.
        var choices = new (AppRoute, string, string, string, string, string)[]
        {
            (AppRoute.NewWork, "Новая работа", "Создайте учебную работу с учётом ваших требований.", "\uE8A5", "#7830FF", "#F0E9FF"),
            (AppRoute.Solve, "Solve", "Решайте задачи с пошаговым объяснением.", "\uE8EF", "#CC7A11", "#FFF3DF"),
            (AppRoute.Presentation, "Презентации", "Превратите готовую работу в понятные слайды.", "\uE7F4", "#3767EE", "#E9F1FF"),
            (AppRoute.Knowledge, "База знаний", "Соберите материалы и находите нужные ответы.", "\uE82D", "#14905D", "#E4F7EE")
        };
        for (var i = 0; i < choices.Length; i++)
        {
            // Declared inside the loop body, so each card's click lambda captures its own tuple
            // and route.
            var t = choices[i];
            var card = ZalsaliaDesign.Link("", () => navigate(t.Item1));
            card.Padding = new Thickness(20);
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            card.VerticalAlignment = VerticalAlignment.Stretch;
            card.Content = FluentControls.Stack(
                ZalsaliaDesign.IconTile(t.Item4, t.Item5, t.Item6),
                ZalsaliaDesign.Text(t.Item2, 18, semibold: true),
                ZalsaliaDesign.Text(t.Item3, 15, muted: true));
            card.MinHeight = 186; card.CornerRadius = new CornerRadius(18);
            ZalsaliaDesign.Surface(card, dark => { card.Background = ZalsaliaDesign.Token(card, "ZalsaliaSurfaceBrush"); card.BorderBrush = ZalsaliaDesign.Token(card, "ZalsaliaBorderBrush"); });
            // Every card starts in row 0 at column i; the resize handler below moves them.
            Grid.SetColumn(card, i);
            tools.Children.Add(card);
        }
        // The handler indexes Children 0 to 3 and casts them, so it expects exactly the four cards
        // in that order.
        tools.SizeChanged += (_, e) =>
        {
            // Из 4 в 2 колонки, чтобы плитки не сдавливались на узком экране.
            var count = e.NewSize.Width < 760 ? 2 : 4;
            for (var i = 0; i < 4; i++)
            {
                // Worked example: at width 700, count is 2, so columns 2 and 3 shrink to zero
                // width and card 3 goes to column 1, row 1. At 760 or wider, all four stay in row
                // 0.
                tools.ColumnDefinitions[i].Width = i < count ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn((FrameworkElement)tools.Children[i], i % count);
                Grid.SetRow((FrameworkElement)tools.Children[i], i / count);
            }
        };
        var recentList = FluentControls.List(nameof(HomeViewModel.RecentItems));
        recentList.MaxHeight = 400;
        recentList.IsItemClickEnabled = true;
        recentList.SelectionMode = ListViewSelectionMode.None;
        // The template is parsed at runtime, binds Title and Subtitle on each item, and needs the
        // ZalsaliaMutedBrush theme resource to be reachable.
        recentList.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid Padding='0,14' ColumnSpacing='14'><Grid.ColumnDefinitions><ColumnDefinition Width='48'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><Border Width='44' Height='48' CornerRadius='12' Background='#F0E9FF'><FontIcon Glyph='&#xE8A5;' Foreground='#7625FF'/></Border><StackPanel Grid.Column='1' Spacing='6'><TextBlock Text='{Binding Title}' FontSize='16' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding Subtitle}' FontSize='14' Foreground='{ThemeResource ZalsaliaMutedBrush}' TextWrapping='Wrap'/></StackPanel></Grid></DataTemplate>");
        recentList.ItemClick += (_, e) =>
        {
            // Clicks on items that are not HomeRecentItem, or that have no NavigateRoute, are
            // ignored.
            if (e.ClickedItem is HomeRecentItem r && r.NavigateRoute is { } route)
                navigate(route);
        };
        var openHistory = ZalsaliaDesign.Link("Все работы →", () => navigate(AppRoute.History));
        var recent = FluentControls.Card("Последние работы", recentList, openHistory, FluentControls.Action("Обновить", nameof(HomeViewModel.RefreshCommand)), FluentControls.Read(nameof(HomeViewModel.LoadError)));
        // Given the ballot model as its DataContext right after creation, so its BallotBalance
        // binding reads that model, not the home model.
        var balance = BalanceDisplay.Create(nameof(BallotViewModel.BallotBalance), () => navigate(AppRoute.BalanceRequest));
        balance.DataContext = ballots;
        var subscriptionCard = FluentControls.Card("Ваш план",
            FluentControls.Read(nameof(SubscriptionViewModel.PlanLabel), 23),
            FluentControls.Read(nameof(SubscriptionViewModel.StatusLabel), 15),
            ZalsaliaDesign.Link("Управлять подпиской →", () => navigate(AppRoute.Subscription)));
        subscriptionCard.DataContext = subscription;
        Content = ZalsaliaDesign.Canvas(banner, tools, ZalsaliaDesign.Columns(recent, FluentControls.Stack(balance, subscriptionCard), 960, 1.7));
    }
}

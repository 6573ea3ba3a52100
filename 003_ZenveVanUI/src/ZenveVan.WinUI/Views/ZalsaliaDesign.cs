/*
 * Builds WinUI element trees in code: brushes from hex strings, themed text and images, responsive
 * two-column grids and whole tool pages. Theme-dependent pieces go through Surface, which re-runs
 * a callback with a dark/light flag whenever the element loads or its theme changes. Responsive
 * layouts hook SizeChanged and, at a width breakpoint, move children between columns and rows or
 * hide artwork. ToolPage chooses a subtitle by title, sorts the passed controls into gate, input
 * and result stacks, and assembles them through ToolHeading, Columns and Canvas. Several helpers
 * look up styles in Application.Current.Resources by key, so those resources must be loaded before
 * the helpers are called.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace ZenveVan.WinUI.Views;

public static class ZalsaliaDesign
{
    /// <summary>
    /// Parses "#RRGGBB" by fixed offsets 1, 3 and 5 and always uses alpha 255. For example,
    /// "#9747FF" gives R=0x97=151, G=0x47=71, B=0xFF=255. A string shorter than seven characters
    /// makes Substring throw, non-hex digits make Convert.ToByte throw, and characters after index
    /// 6 are ignored.
    /// </summary>
    public static SolidColorBrush Brush(string hex) => new SolidColorBrush(Color.FromArgb(255, Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16)));
    /// <summary>
    /// Runs diagonally from the top-left to the bottom-right corner, and both stops go through
    /// Brush, so the same hex format rules apply.
    /// </summary>
    public static LinearGradientBrush Gradient(string first = "#9747FF", string last = "#6018F5") => new LinearGradientBrush
    {
        StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops = { new GradientStop{Color=Brush(first).Color, Offset=0}, new GradientStop{Color=Brush(last).Color, Offset=1} }
    };
    /// <summary>
    /// Calls apply with the current dark flag right away, again on Loaded, and on every
    /// ActualThemeChanged. The handlers are never detached, so they stay attached for the life of
    /// the element.
    /// </summary>
    public static void Surface(FrameworkElement element, Action<bool> apply)
    {
        // Applies the flag once at once and once more through the element's dispatcher queue, so
        // apply runs twice per event and must give the same result when repeated.
        void Refresh() { apply(element.ActualTheme == ElementTheme.Dark); element.DispatcherQueue.TryEnqueue(() => apply(element.ActualTheme == ElementTheme.Dark)); }
        element.ActualThemeChanged += (_, _) => Refresh();
        element.Loaded += (_, _) => Refresh();
        Refresh();
    }
    /// <summary>
    /// Reads the brush from the app-level "Dark" or "Light" theme dictionary, chosen by the
    /// element's theme at call time. The result is a snapshot that does not follow later theme
    /// changes unless the call is made inside a Surface callback.
    /// </summary>
    public static SolidColorBrush Token(FrameworkElement element, string name)
    {
        var theme = element.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        return (SolidColorBrush)(Application.Current.Resources.ThemeDictionaries[theme] as ResourceDictionary)[name];
    }
    public static TextBlock Text(string text, double size = 16, bool secondary = false, bool bold = false,
        bool semibold = false, bool muted = false, bool strong = false, bool heading = false)
    {
        // The flags collapse to two: semibold, strong and heading only mean bold, and muted only
        // means secondary. Every bold variant therefore renders as SemiBold.
        bold |= semibold || strong || heading; secondary |= muted;
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal
        };
        // FontSize and FontWeight are local values, and local values take precedence over style
        // setters, so the muted style cannot change the size or weight set above.
        if (secondary) block.Style = (Style)Application.Current.Resources["ZalsaliaMutedTextStyle"];
        return block;
    }
    public static FrameworkElement Icon(string glyph, string tint = "#7630FF", double size = 22) => new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = size, Foreground = Brush(tint) };
    /// <summary>
    /// A fixed 52×52 rounded tile with the glyph drawn at 27, larger than Icon's default of 22.
    /// </summary>
    public static Border IconTile(string glyph, string tint = "#7630FF", string fill = "#F0E9FF") => new Border
    {
        HorizontalAlignment = HorizontalAlignment.Left, Width = 52, Height = 52, CornerRadius = new CornerRadius(15),
        Background = Brush(fill), Child = Icon(glyph, tint, 27)
    };
    public static StackPanel Row(params UIElement[] children) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 }; foreach (var c in children) p.Children.Add(c); return p; }
    /// <summary>
    /// The pill colour is set as a resource on this bar only, so other SelectorBars keep the
    /// app-wide fill.
    /// </summary>
    public static SelectorBar Sections() => new SelectorBar { Resources = { ["SelectorBarItemPillFill"] = Brush("#8338EC") } };
    /// <summary>
    /// Places left and right side by side at star weights. When the width is below the breakpoint,
    /// right moves under left into row 1. For example, with breakpoint 1000, a width of 900 stacks
    /// them, and 1200 puts them side by side in a 1 : 1.05 split.
    /// </summary>
    public static Grid Columns(FrameworkElement left, FrameworkElement right, double breakpoint = 880,
        double leftWeight = 1, double rightWeight = 1)
    {
        var grid = new Grid { ColumnSpacing = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWeight, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightWeight, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Before the first SizeChanged event, the grid shows the wide layout, with right in column
        // 1 and row 0.
        grid.Children.Add(left);
        grid.Children.Add(right);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(right, 1);
        grid.SizeChanged += (_, e) =>
        {
            var narrow = e.NewSize.Width < breakpoint;
            grid.RowSpacing = narrow ? 22 : 0;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(right, narrow ? 0 : 1);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(right, narrow ? 1 : 0);
            // When narrow, column 1 gets zero width, so column 0, which now holds both children,
            // takes the whole star width.
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(rightWeight, GridUnitType.Star);
        };
        return grid;
    }
    public static void Primary(Button button)
    {
        button.Style = (Style)Application.Current.Resources["ZalsaliaPrimaryButtonStyle"];
        // The white foreground is set through Surface, so it is written again on load and after
        // each theme change.
        Surface(button, _ => button.Foreground = new SolidColorBrush(Colors.White));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
    }
    public static Button Link(string text, Action action)
    {
        var button = new Button { Content = text, Style = (Style)Application.Current.Resources["ZalsaliaLinkStyle"] };
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Loads Assets/Reference/{asset}_Dark.png or {asset}_Light.png from the app base directory and
    /// swaps the file on each theme change. For example, asset "QualityWork" in the dark theme
    /// loads QualityWork_Dark.png.
    /// </summary>
    public static Image ThemedImage(string asset, string accessibleName = "", Microsoft.UI.Xaml.Media.Stretch stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform)
    {
        var image = new Image { Stretch = stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(image, accessibleName);
        Surface(image, dark => image.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Reference", $"{asset}_{(dark ? "Dark" : "Light")}.png"))));
        return image;
    }
    public static FrameworkElement Banner(string asset, double maxHeight = 210)
    {
        // The accessible name is chosen by asset, and any asset other than the two listed gets the
        // presentations text.
        var image = ThemedImage(asset, asset switch
        {
            "ContinueLearning" => "Продолжайте учиться с Zalsalia",
            "QualityWork" => "Качественные работы с Zalsalia",
            _ => "Эффективные презентации с Zalsalia"
        }, Microsoft.UI.Xaml.Media.Stretch.Uniform);
        image.HorizontalAlignment = HorizontalAlignment.Left;
        image.VerticalAlignment = VerticalAlignment.Top;
        // Pinning both Height and MaxHeight makes Uniform scale the art to exactly that height,
        // with the width following its aspect ratio.
        image.Height = maxHeight;
        image.MaxHeight = maxHeight;
        return image;
    }

    /// <summary>
    /// Gives the content column a star weight of contentWeight and the banner column 1*. For
    /// example, with weight 2 on a wide header, the content gets two thirds of the width left after
    /// the 22 spacing. Below the breakpoint, the banner is collapsed and its column is set to zero
    /// width.
    /// </summary>
    public static Grid BannerHeader(FrameworkElement content, string asset, double breakpoint, double contentWeight)
    {
        var banner = Banner(asset);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(contentWeight, GridUnitType.Star) });
        var artColumn = new ColumnDefinition();
        header.ColumnDefinitions.Add(artColumn);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(banner, 1);
        header.Children.Add(content);
        header.Children.Add(banner);
        header.SizeChanged += (_, args) =>
        {
            var wide = args.NewSize.Width >= breakpoint;
            banner.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            artColumn.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            header.ColumnSpacing = wide ? 22 : 0;
        };
        return header;
    }
    public static Grid Intro(string title, string description, string glyph)
    {
        var g = new Grid { ColumnSpacing = 20 };
        // A fixed 64-pixel column holds the 52-pixel icon tile, and the star column takes the rest
        // for the title and description.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(IconTile(glyph));
        var copy = FluentControls.Stack(new UIElement[] { Text(title, 29, bold: true), Text(description, 17, secondary: true) });
        copy.Spacing = 6;
        g.Children.Add(copy);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(copy, 1);
        return g;
    }
    public static FrameworkElement Heading(string title, string subtitle, string eyebrow = null)
    {
        var stack = FluentControls.Stack();
        stack.Spacing = 8;
        // The third positional argument is secondary, so the eyebrow is drawn muted at size 14.
        if (eyebrow != null) stack.Children.Add(Text(eyebrow, 14, true));
        var heading = Text(title, 36, bold: true);
        // Replaces the SemiBold weight that Text applied, so the title is the only Bold text among
        // these helpers.
        heading.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        stack.Children.Add(heading);
        stack.Children.Add(Text(subtitle, 17, secondary: true));
        stack.Margin = new Thickness(0, 0, 0, 8);
        return stack;
    }
    public static ScrollViewer Canvas(params UIElement[] children)
    {
        var stack = FluentControls.Stack(children);
        stack.Spacing = 22;
        stack.Margin = new Thickness(30, 24, 30, 30);
        stack.MaxWidth = 1640;
        stack.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Horizontal scrolling is disabled, so the stack is measured to the viewport width and its
        // text wraps instead of overflowing. The stack is capped at 1640 wide.
        return new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto , Style = (Style)Application.Current.Resources["ZalsaliaCanvasStyle"]};
    }
    public static Expander Details(string title, UIElement content) => new Expander { Header = title, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };

    public static FrameworkElement IllustrationPanel(string asset, string title, string description)
    {
        // Loads a fixed 280×190 image from Assets/Illustrations/{asset}.png, with no light and
        // dark variants.
        var image = new Image
        {
            Source = new BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Illustrations", $"{asset}.png"))),
            Stretch = Stretch.Uniform,
            Width = 280, Height = 190, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(image, title);
        return image;
    }
    public static FrameworkElement ToolHeading(string title, string subtitle, string illustration, string eyebrow = null, bool presentationBanner = false)
    {
        // With presentationBanner set, the illustration argument is ignored, and the Presentations
        // banner is used at height 190 and width 480.
        var image = presentationBanner ? Banner("Presentations", 190) : IllustrationPanel(illustration, title, subtitle);
        if (presentationBanner) image.Width = 480;
        var layout = new Grid { Name = "ZalsaliaToolHeader", ColumnSpacing = 20 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Heading(title, subtitle, eyebrow);
        heading.VerticalAlignment = VerticalAlignment.Center;
        layout.Children.Add(heading);
        layout.Children.Add(image);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(image, 1);
        // The wider banner needs a larger header before it is shown: it hides below 1040, while
        // the illustration hides below 640.
        var artworkBreakpoint = presentationBanner ? 1040 : 640;
        layout.SizeChanged += (_, e) => {
            image.Visibility = e.NewSize.Width < artworkBreakpoint ? Visibility.Collapsed : Visibility.Visible;
            layout.ColumnSpacing = e.NewSize.Width < artworkBreakpoint ? 0 : 20;
        };
        return layout;
    }

    public static ScrollViewer ToolPage(string title, string illustration, int inputCards, params UIElement[] controls)
    {
        // The subtitle is chosen by exact title match, and any other title gets the generic text.
        var subtitle = title switch
        {
            "AI-наставник" => "Ваш персональный помощник: обсуждайте сложные темы и составляйте учебный план.",
            "Собеседования" => "Практикуйтесь, получайте обратную связь и готовьтесь к следующему шагу в карьере.",
            "Резюме" => "Соберите опыт, образование и навыки в профессиональный документ.",
            "Практика" => "Подготовьте документы по практике на основе ваших данных и требований.",
            "Экзамены" => "Создавайте билеты, тесты и карточки по своим учебным материалам.",
            "Подготовка к защите" => "Подготовьте структуру выступления, речь и ответы на вопросы комиссии.",
            "Анализ документов" => "Выделяйте основные идеи, выводы и вопросы по загруженным материалам.",
            "Проверка работы" => "Проверьте оформление и структуру документа, изучите найденные замечания.",
            "База знаний" => "Коллекции материалов Zalsalia: находите сведения и работайте с текстами.",
            "Поддержка" => "Создавайте обращения и возвращайтесь к ответам команды Zalsalia.",
            "Справочники" => "Преподаватели и типы работ: используйте актуальные данные и предлагайте изменения.",
            _ => "Управляйте своими данными и возможностями Zalsalia."
        };
        var header = ToolHeading(title, subtitle, illustration);
        var gates = FluentControls.Stack();
        var inputs = FluentControls.Stack();
        var results = FluentControls.Stack();
        var cardCount = 0;
        var pastControls = false;
        // Elements whose DataContext is a SubscriptionGatePresenter always go to gates. Each
        // Border starts a new card: elements before the first Border go to gates, elements from
        // the first card through the inputCards-th card go to inputs, and the rest go to results.
        // For example, with inputCards=1, the sequence [TextBlock, Border A, Button, Border B,
        // TextBlock] gives gates {TextBlock}, inputs {Border A, Button} and results {Border B,
        // TextBlock}.
        foreach (var element in controls)
        {
            if (element is FrameworkElement { DataContext: ZenveVan.Desktop.ViewModels.Assistant.SubscriptionGatePresenter })
                gates.Children.Add(element);
            else
            {
                if (element is Border) { pastControls = true; cardCount++; }
                if (!pastControls) gates.Children.Add(element);
                else if (cardCount <= inputCards) inputs.Children.Add(element);
                else results.Children.Add(element);
            }
        }
        // An empty gates stack is collapsed rather than shown as an empty slot in the canvas.
        gates.Visibility = gates.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Inputs and results stack vertically below a width of 1000, and when side by side,
        // results get slightly more width (1.05 to 1).
        return Canvas(header, gates, Columns(inputs, results, 1000, 1, 1.05));
    }
}

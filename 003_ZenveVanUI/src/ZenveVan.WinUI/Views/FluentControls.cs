/*
 * Builds WinUI controls in code whose values come from data bindings on property paths, resolved
 * against the DataContext each control inherits once placed in a page. Every binding goes through
 * Bind, which uses the PropertyChanged trigger, so two-way edits reach the source on each change
 * rather than when focus leaves. Stack, Card and Page arrange the produced controls into layouts.
 * The shared Brand brush supplies the focused or checked colours of text boxes and check boxes.
 */
using ZenveVan.WinUI.Platform;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace ZenveVan.WinUI.Views;

public static class FluentControls
{
    /// <summary>
    /// One brush instance is shared by every control that stores it as a resource, so changing its
    /// Color at runtime recolours all of them at once.
    /// </summary>
    public static readonly SolidColorBrush Brand = new(Windows.UI.Color.FromArgb(255,109,40,245));
    /// <summary>
    /// The path is relative to the element's DataContext, and OneWay is the default so display-only
    /// callers need not pass a mode.
    /// </summary>
    public static void Bind(FrameworkElement control, DependencyProperty property, string path, BindingMode mode=BindingMode.OneWay) => control.SetBinding(property,new Binding{Path=new PropertyPath(path),Mode=mode,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
    /// <summary>
    /// multi is folded into multiline, so Input("Name","Title",multi:true) gives a wrapping box 128
    /// high that accepts returns. Read-only boxes bind OneWay and never write back to the source.
    /// </summary>
    public static TextBox Input(string label,string path,bool multiline=false,bool readOnly=false,bool multi=false){multiline|=multi;var t=new TextBox{Header=label,FontSize=16,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,MinHeight=multiline?128:46,IsReadOnly=readOnly,HorizontalAlignment=HorizontalAlignment.Stretch};t.Resources["TextControlBorderBrushFocused"]=Brand;Bind(t,TextBox.TextProperty,path,readOnly?BindingMode.OneWay:BindingMode.TwoWay);return t;}
    public static ComboBox Choice(string label,string items,string selected,string? display=null)
    {
        // An empty DisplayMemberPath shows each item as itself, and the two-way SelectedItem
        // binding writes the picked item back to the selected path.
        var c=new ComboBox{Header=label,FontSize=16,HorizontalAlignment=HorizontalAlignment.Stretch,MinWidth=0,DisplayMemberPath=display??string.Empty};Bind(c,ItemsControl.ItemsSourceProperty,items);Bind(c,Selector.SelectedItemProperty,selected,BindingMode.TwoWay);return c;
    }
    /// <summary>
    /// accent and prominent both promote the button to primary, and source is used only when
    /// parameter is null. For example, Action("Send","SendCommand",source:"Draft") binds
    /// CommandParameter to Draft, and primary buttons are 50 high instead of 42.
    /// </summary>
    public static Button Action(string label,string command,bool primary=false,string? parameter=null,bool accent=false,bool prominent=false,string? source=null){primary|=accent||prominent;parameter??=source;var b=new Button{Content=label,MinHeight=primary?50:42,HorizontalAlignment=HorizontalAlignment.Left};Bind(b,ButtonBase.CommandProperty,command);if(parameter!=null)Bind(b,ButtonBase.CommandParameterProperty,parameter);if(primary)ZalsaliaDesign.Primary(b);return b;}
    /// <summary>
    /// The callback hides the block whenever the bound text turns empty or whitespace. It runs only
    /// on later changes, so the direct assignment sets the starting visibility, which is collapsed
    /// while no text has arrived.
    /// </summary>
    public static TextBlock Read(string path,double size=15){var block=new TextBlock{FontSize=size,TextWrapping=TextWrapping.Wrap};Bind(block,TextBlock.TextProperty,path);block.RegisterPropertyChangedCallback(TextBlock.TextProperty,(_,_)=>block.Visibility=string.IsNullOrWhiteSpace(block.Text)?Visibility.Collapsed:Visibility.Visible);block.Visibility=string.IsNullOrWhiteSpace(block.Text)?Visibility.Collapsed:Visibility.Visible;return block;}
    public static CheckBox Check(string label,string path){var c=new CheckBox{Content=label,FontSize=15};c.Resources["CheckBoxCheckBackgroundFillChecked"]=Brand;c.Resources["CheckBoxCheckBorderBrushChecked"]=Brand;Bind(c,ToggleButton.IsCheckedProperty,path,BindingMode.TwoWay);return c;}
    /// <summary>
    /// Visibility is converted from the same boolean path that drives IsActive, so whether the ring
    /// takes up space follows that value too.
    /// </summary>
    public static FrameworkElement Activity(string path){var c=new ProgressRing{IsIndeterminate=true,Width=24,Height=24,HorizontalAlignment=HorizontalAlignment.Left};Bind(c,ProgressRing.IsActiveProperty,path);c.SetBinding(UIElement.VisibilityProperty,new Binding{Path=new PropertyPath(path),Converter=new BooleanVisibilityConverter()});return c;}
    public static StackPanel Stack(params UIElement[] children){var s=new StackPanel{Spacing=16};foreach(var c in children)s.Children.Add(c);return s;}
    /// <summary>
    /// The heading is added only for a title with non-whitespace text, and the children follow in
    /// order. The 6-unit Z translation lifts the border so ThemeShadow has depth to cast.
    /// </summary>
    public static Border Card(string title,params UIElement[] children){var stack=Stack();if(!string.IsNullOrWhiteSpace(title))stack.Children.Add(ZalsaliaDesign.Text(title,20,false,true));foreach(var c in children)stack.Children.Add(c);var border=new Border{CornerRadius=new CornerRadius(20),BorderThickness=new Thickness(1),Padding=new Thickness(22),Child=stack,Margin=new Thickness(0,0,0,4),Style=(Style)Application.Current.Resources["ZalsaliaCardStyle"]};border.Shadow=new ThemeShadow();border.Translation=new System.Numerics.Vector3(0,0,6);return border;}
    /// <summary>
    /// textProperty is used only when display is null. Without a selected path, the selection stays
    /// local to the control.
    /// </summary>
    public static ListView List(string items,string? selected=null,string? display=null,string? textProperty=null){display??=textProperty;var list=new ListView{MaxHeight=360,SelectionMode=ListViewSelectionMode.Single,HorizontalAlignment=HorizontalAlignment.Stretch};Bind(list,ItemsControl.ItemsSourceProperty,items);if(selected!=null)Bind(list,Selector.SelectedItemProperty,selected,BindingMode.TwoWay);if(display!=null)list.DisplayMemberPath=display;return list;}
    /// <summary>
    /// The cast expects the canvas content to be a StackPanel, and children are appended after the
    /// heading in the given order.
    /// </summary>
    public static ScrollViewer Page(string title,params UIElement[] children){var scroll=ZalsaliaDesign.Canvas(ZalsaliaDesign.Heading(title,Subtitle(title),null));var stack=(StackPanel)scroll.Content;foreach(var c in children)stack.Children.Add(c);return scroll;}
    /// <summary>
    /// Only an exact title match selects a subtitle. Any other title, including an empty one, gets
    /// the general fallback sentence.
    /// </summary>
    static string Subtitle(string title)=>title switch{"База знаний"=>"Ваши материалы, поиск по источникам и ответы с опорой на документы.","Поддержка"=>"Мы рядом. Напишите нам — история обращения останется здесь.","Баллы и подписки"=>"Управляйте балансом, тарифом и историей операций.","Анализ документов"=>"Разберите материал: от основных идей до вопросов преподавателя.","Подготовка к защите"=>"Подготовьте уверенные ответы и речь по своей работе.","Экзамены"=>"Билеты, карточки и вопросы для спокойной подготовки.","Резюме"=>"Соберите опыт и навыки в аккуратный профессиональный документ.","Собеседования"=>"Практикуйте ответы и готовьтесь к следующему шагу в карьере.","AI-наставник"=>"Обсуждайте сложные темы и двигайтесь по своему учебному плану.","Справочники"=>"Преподаватели и типы работ — предлагайте проверенные дополнения.",_=>"Ваше пространство для учёбы и работы с результатами."};
}

/*
 * Builds the balance widget: a semibold amount read from the given path sits beside a units label
 * under a caption, and that column sits next to an icon tile in a two-column grid. Compact mode
 * shrinks the tile and fonts and returns the bare grid. Otherwise the grid is wrapped in a card,
 * with a top-up link added only when a callback is given.
 */
using ZenveVan.WinUI.Platform;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

/// <summary>Виджет баланса: обычный размер — 32 px, компактный — 22 px.</summary>
public static class BalanceDisplay
{
    public static FrameworkElement Create(string path, Action? topUp = null, bool compact = false, bool showUnit = true)
    {
        var amount = FluentControls.Read(path, compact ? 22 : 32);
        amount.FontWeight = FontWeights.SemiBold;
        var unitLabel = ZalsaliaDesign.Text("баллов", compact ? 13 : 14, secondary: true);
        unitLabel.VerticalAlignment = VerticalAlignment.Center;
        // Collapsed rather than removed, so the label takes no space but the row keeps both
        // children.
        if (!showUnit) unitLabel.Visibility = Visibility.Collapsed;
        var amountRow = ZalsaliaDesign.Row(amount, unitLabel);
        var caption = FluentControls.Stack(ZalsaliaDesign.Text("Ваш баланс", 14, secondary: true), amountRow);
        caption.Spacing = 4;
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var tile = ZalsaliaDesign.IconTile("\uE8C7", "#7630FF", "#F0E9FF");
        if (compact)
        {
            // The cast assumes IconTile's child is a FontIcon; any other child type throws
            // InvalidCastException here.
            tile.Width = tile.Height = 36; tile.CornerRadius = new(10);
            ((FontIcon)tile.Child).FontSize = 21;
        }
        row.Children.Add(tile);
        row.Children.Add(caption);
        // The caption goes in the star column, so it takes whatever width the auto-sized tile
        // leaves.
        Grid.SetColumn(caption, 1);
        if (compact) return row;
        var content = FluentControls.Stack(row);
        if (topUp is not null) content.Children.Add(ZalsaliaDesign.Link("Пополнить баланс", topUp));
        return FluentControls.Card("", content);
    }
}

/*
 * Two data shapes for the home screen, set only at creation: quick-action tiles that always point
 * to a route and are enabled unless set otherwise, and recent items whose route may be null.
 */
using ZENVEVAN.Core.Navigation;

namespace ZenveVan.Desktop.ViewModels;

/// <summary>Плитка быстрого действия на главном экране.</summary>
public sealed class HomeQuickAction
{
    public required AppRoute Route { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string IconKey { get; init; }
    public bool IsEnabled { get; init; } = true;
}

/// <summary>Элемент «Недавнее» на главном экране.</summary>
public sealed class HomeRecentItem
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required string Kind { get; init; }
    public AppRoute? NavigateRoute { get; init; }
}

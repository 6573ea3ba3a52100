namespace ZENVEVAN.Core.Models;

public enum UiThemeMode
{
    /// <summary>
    /// Auto is 0, so an unset theme mode reads as Auto.
    /// </summary>
    Auto = 0,
    /// <summary>Светлая тема.</summary>
    Light = 1,
    /// <summary>Тёмная тема.</summary>
    Dark = 2,
}

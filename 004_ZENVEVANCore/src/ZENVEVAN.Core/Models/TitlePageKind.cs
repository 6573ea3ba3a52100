namespace ZENVEVAN.Core.Models;

/// <summary>Вид шаблона титульной страницы.</summary>
public enum TitlePageKind
{
    /// <summary>
    /// WelreRio is 0, so an unset kind reads as WelreRio.
    /// </summary>
    WelreRio = 0,
    CustomBase = 1,
}

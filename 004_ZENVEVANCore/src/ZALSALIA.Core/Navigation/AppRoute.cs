namespace ZENVEVAN.Core.Navigation;

/// <summary>
/// Маршруты приложения.
/// </summary>
public enum AppRoute
{
    Home,
    Generation,
    Analysis,
    Defense,
    Practice,
    Exams,
    Resume,
    Interview,
    Presentation,
    Knowledge,
    Mentor,
    History,
    Ballot,
    Account,
    Support,
    Dictionaries,
}

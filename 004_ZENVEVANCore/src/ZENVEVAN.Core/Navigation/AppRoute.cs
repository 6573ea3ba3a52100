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
    // Экраны, которые PageRegistry знает под собственными маршрутами
    Solve,
    PreSubmission,
    Plus,
    Sources,
    Settings,
    // Другие имена уже существующих маршрутов (PageRegistry, HomePage)
    Exam = Exams,
    SolveAssistant = Practice,
    Chat = Mentor,
    Moderation = Dictionaries,
    NewWork = Generation,
    BalanceRequest = Ballot,
    Subscription = Ballot,
}

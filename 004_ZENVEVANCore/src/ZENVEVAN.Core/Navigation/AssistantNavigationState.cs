namespace ZENVEVAN.Core.Navigation;

/// <summary>
/// Переход из рабочей области ассистента в «Подготовку к защите» с контекстом текста. Handshake между экранами после разбора.
/// </summary>
public sealed class AssistantNavigationState
{
    public event Action<AppRoute>? NavigateRequested;

    /// <summary>Идентификатор серверной сессии ассистента для защиты.</summary>
    public Guid? DefenseSourceSessionId { get; set; }

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    public void RequestNavigate(AppRoute route) => NavigateRequested?.Invoke(route);

    /// <summary>
    /// The id is stored before the event fires, so a handler reacting to Defense can already read
    /// it.
    /// </summary>
    public void OpenDefenseFromAnalysis(Guid sessionId)
    {
        DefenseSourceSessionId = sessionId;
        RequestNavigate(AppRoute.Defense);
    }

    public void ClearDefenseSource() => DefenseSourceSessionId = null;
}

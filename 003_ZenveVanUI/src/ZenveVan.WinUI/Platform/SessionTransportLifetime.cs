namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Время жизни сетевых запросов одной сессии пользователя: при завершении сессии
/// (WindowContext.EndSession) все запросы, идущие через <see cref="SessionCancellationHandler"/>, отменяются.
/// </summary>
public sealed class SessionTransportLifetime
{
    private CancellationTokenSource _session = new();

    public SessionTransportLifetime(WindowContext window) => window.SessionEnded += EndSession;

    /// <summary>
    /// Volatile read, so any thread sees the source most recently installed by EndSession.
    /// </summary>
    public CancellationToken Token => Volatile.Read(ref _session).Token;

    /// <summary>Отменяет запросы завершённой сессии; следующие запросы идут уже под новой сессией.</summary>
    public void EndSession() => Interlocked.Exchange(ref _session, new CancellationTokenSource()).Cancel();
}

/// <summary>Обработчик каждого HttpClient: запрос отменяется и по своему токену, и по концу сессии.</summary>
public sealed class SessionCancellationHandler : DelegatingHandler
{
    private readonly SessionTransportLifetime _lifetime;

    public SessionCancellationHandler(SessionTransportLifetime lifetime) => _lifetime = lifetime;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Either the caller's token or the session end cancels the request. The linked source
        // lives until the response arrives.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        return await base.SendAsync(request, linked.Token).ConfigureAwait(false);
    }
}

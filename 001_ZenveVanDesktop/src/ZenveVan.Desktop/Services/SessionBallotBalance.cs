using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Desktop.Services;

/// <summary>
/// Ballot balance přes <see cref="IBallotService"/> — logika je ve <see cref="SessionBalanceState"/>.
/// </summary>
public sealed class SessionBallotBalance : SessionBalanceState
{
    /// <summary>
    /// All dependencies pass straight to SessionBalanceState; this type adds no state of its own.
    /// </summary>
    public SessionBallotBalance(
        IBallotService api,
        ICurrentUserAccessor user,
        IBallotBalanceRefreshSignal signal,
        IErrorHandler errors,
        ILogger<SessionBallotBalance> logger)
        : base(api, user, signal, errors, logger)
    {
    }

    /// <summary>
    /// Every action the base class dispatches is handed to UiThread.BeginInvoke rather than run
    /// directly on the calling thread.
    /// </summary>
    protected override void Dispatch(Action action) => UiThread.BeginInvoke(action);

    /// <summary>Při zavírání aplikace se chyby nehlásí.</summary>
    protected override bool CanReportErrors => !ApplicationLifecycle.IsShuttingDown;
}

using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Общий сигнал "баланс изменился, перечитайте его с сервера" (после покупки, начисления модератором).</summary>
public sealed class BallotBalanceRefreshSignal : IBallotBalanceRefreshSignal
{
    public event EventHandler? RefreshRequested;

    public void RequestRefresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);
}

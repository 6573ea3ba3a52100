using System;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Запрос обновления баланса кошелька после покупки.</summary>
public interface IBallotBalanceRefreshSignal
{
    event EventHandler? RefreshRequested;

    /// <summary>
    /// Carries no data; subscribers to RefreshRequested decide how to reload.
    /// </summary>
    void RequestRefresh();
}

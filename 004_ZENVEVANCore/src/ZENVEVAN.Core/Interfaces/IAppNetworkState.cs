using System;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Состояние общего индикатора сетевой активности приложения.</summary>
public interface IAppNetworkState
{
    /// <summary>
    /// IsBusy follows a counter raised by BeginBusy; dispose each returned handle to end that
    /// scope.
    /// </summary>
    bool IsBusy { get; }

    event EventHandler<bool>? BusyChanged;

    /// <summary>Повышает счётчик занятости.</summary>
    IDisposable BeginBusy();
}

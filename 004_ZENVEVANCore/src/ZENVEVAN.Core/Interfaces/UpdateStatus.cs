/*
 * Lists the application update states with fixed numeric values, from Idle to Failed.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Состояние обновления приложения.</summary>
public enum UpdateStatus
{
    Idle = 0,
    Checking = 1,
    Downloading = 2,
    Installing = 3,
    Restarting = 4,
    UpToDate = 5,
    Failed = 6,
}

/*
 * Lists background job states from Pending to DeadLetter, with fixed numeric values.
 */
namespace ZENVEVAN.Core.Models;

public enum BackgroundJobStatus
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    DeadLetter = 4,
}

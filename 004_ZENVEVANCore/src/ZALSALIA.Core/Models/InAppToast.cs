namespace ZENVEVAN.Core.Models;

public enum InAppToastKind
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}

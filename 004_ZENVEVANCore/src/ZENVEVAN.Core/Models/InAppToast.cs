/*
 * Defines toast kinds and an in-window toast model whose defaults are empty text, the Info kind
 * and a five-second duration.
 */
namespace ZENVEVAN.Core.Models;

public enum InAppToastKind
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}

/// <summary>Всплывающее уведомление внутри окна.</summary>
public sealed class InAppToast
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public InAppToastKind Kind { get; set; } = InAppToastKind.Info;
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(5);
}

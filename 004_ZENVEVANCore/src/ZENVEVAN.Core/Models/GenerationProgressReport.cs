/*
 * Immutable progress snapshot of a generation: stage, percent, description and optional remaining
 * time.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>
/// Отчет о ходе долгой генерации, если сервер поддерживает события прогресса.
/// </summary>
public sealed class GenerationProgressReport
{
    public GenerationStage Stage { get; init; }

    public int Percent { get; init; }

    public string Description { get; init; } = string.Empty;

    public TimeSpan? EstimatedRemaining { get; init; }

    /// <summary>
    /// Factory that copies the arguments unchanged: percent is not clamped, and omitting eta leaves
    /// EstimatedRemaining null.
    /// </summary>
    public static GenerationProgressReport Create(
        GenerationStage stage,
        int percent,
        string description,
        TimeSpan? eta = null) =>
        new()
        {
            Stage = stage,
            Percent = percent,
            Description = description,
            EstimatedRemaining = eta,
        };
}

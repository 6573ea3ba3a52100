using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Оркестратор для полного цикла генерации НИР согласно ТЗ.
/// </summary>
public interface IWorkflowOrchestrator
{
    #region Методы


    /// <summary>
    /// Progress is reported as an int. Cancellation comes either through the token or through
    /// CancelGeneration.
    /// </summary>
    Task<GenerationResult> GenerateAsync(GenerationRequest request,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The estimate is an int, the same type as GenerationResult.EstimatedCost.
    /// </summary>
    Task<int> EstimateCostAsync(GenerationRequest request,
        CancellationToken cancellationToken = default);
    void CancelGeneration();
    /// <summary>Решение задачи с оплатой по тарифу (баллы/подписка проверяет сервер).</summary>
    Task<SolveGenerationResult> SolveWithBillingAsync(GenerationRequest request,
        CancellationToken cancellationToken = default);
    #endregion
}

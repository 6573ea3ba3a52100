using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Подготовка к защите. Та же двухшаговая модель, что у Exam Generator
/// (Estimate -> Prepare). Материалы — только из KnowledgeCollection.
/// </summary>
public interface IDefensePrepService
{
    /// <summary>
    /// EstimateAsync comes before PrepareAsync, and both take the same DefensePrepRequest and
    /// userId.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(DefensePrepRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<DefensePrepResult>> PrepareAsync(DefensePrepRequest request, string userId, CancellationToken cancellationToken = default);
}

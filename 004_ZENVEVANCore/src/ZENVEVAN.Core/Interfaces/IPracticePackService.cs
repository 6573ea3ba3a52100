using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Генератор тренировочных вопросов. Та же двухшаговая модель
/// (Estimate → Generate), что у Exam Generator, только материалы — из KnowledgeCollection.
/// </summary>
public interface IPracticePackService
{
    /// <summary>
    /// EstimateAsync comes before GenerateAsync, and both take the same PracticePackRequest and
    /// userId.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(PracticePackRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<PracticePackResult>> GenerateAsync(PracticePackRequest request, string userId, CancellationToken cancellationToken = default);
}

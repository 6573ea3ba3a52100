using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Генератор резюме. Та же двухшаговая модель (Estimate → Generate).
/// </summary>
public interface IResumeService
{
    /// <summary>
    /// EstimateAsync comes before GenerateAsync, as with the exam and presentation generators.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(ResumeRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<ResumeResult>> GenerateAsync(ResumeRequest request, string userId, CancellationToken cancellationToken = default);
}

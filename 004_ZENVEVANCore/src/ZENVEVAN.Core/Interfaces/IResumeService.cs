using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// ASSIST-005 phase 4: генератор резюме. Та же двухшаговая модель (Estimate → Generate).
/// </summary>
public interface IResumeService
{
    Task<AssistantEstimateResponse> EstimateAsync(ResumeRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<ResumeResult>> GenerateAsync(ResumeRequest request, string userId, CancellationToken cancellationToken = default);
}

using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Проверка готовности ВКР. Та же двухшаговая модель (Estimate →
/// Start/Next), что у Exam Generator-а и Presentation Builder-а.
/// </summary>
public interface IInterviewService
{
    /// <summary>
    /// EstimateAsync comes before StartAsync. NextAsync then continues the session by its Guid
    /// sessionId, with the same userId.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(InterviewStartRequest request, string userId, CancellationToken cancellationToken = default);
    Task<InterviewSessionResponse> StartAsync(InterviewStartRequest request, string userId, CancellationToken cancellationToken = default);
    Task<InterviewSessionResponse> NextAsync(Guid sessionId, InterviewNextRequest request, string userId, CancellationToken cancellationToken = default);
}

using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Генератор экзаменационных билетов. Метод Estimate обязателен до
/// Generate — возвращает provider-независимую оценку стоимости (валюта задачи — Ballots).
/// </summary>
public interface IExamService
{
    /// <summary>
    /// Must be called before GenerateAsync. The returned cost is in Ballots whatever the provider.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(ExamRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<ExamResult>> GenerateAsync(ExamRequest request, string userId, CancellationToken cancellationToken = default);
}

using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Генератор презентаций. Метод Estimate обязателен до Generate.
/// </summary>
public interface IPresentationService
{
    Task<AssistantEstimateResponse> EstimateAsync(PresentationRequest request, string userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The PPTX file is not part of this result. Fetch it separately by session id with
    /// GetPptxArtifactAsync, and the caller disposes the stream.
    /// </summary>
    Task<AssistantTaskResult<PresentationResult>> GenerateAsync(PresentationRequest request, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Бинарный сгенерированный PPTX по сессии.
    /// null — сессия не найдена/закончилась другим способом; поток закрывается вызывающим.
    /// </summary>
    Task<(System.IO.Stream Stream, string FileName)?> GetPptxArtifactAsync(string userId, Guid sessionId, CancellationToken cancellationToken = default);
}

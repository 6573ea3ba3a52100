using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Полноценный анализатор документа (неофициальный — документ локальный,
/// draft_file_key не задан). Та же двухшаговая модель (Estimate + получение результата по
/// task_id), что у ExamService/PresentationService.
/// </summary>
public interface IDocumentAnalysisService
{
    /// <summary>
    /// EstimateAsync comes before AnalyzeAsync. The document stays local, and the result arrives
    /// wrapped in AssistantTaskResult.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(DocumentAnalysisRequest request, string userId, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<DocumentAnalysisResult>> AnalyzeAsync(DocumentAnalysisRequest request, string userId, CancellationToken cancellationToken = default);
}

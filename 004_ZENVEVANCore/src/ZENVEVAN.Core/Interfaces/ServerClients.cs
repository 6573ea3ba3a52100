/*
 * Declares the assistant's contracts on both sides: a model catalog, the API client the app calls,
 * billing, session history storage and upload storage. The API client pairs an estimate call with
 * a run call for each task type, and most of its calls return a nullable response. An interview
 * instead starts with StartInterviewAsync and continues through NextInterviewAsync by session id.
 * The repository and upload service take an explicit userId next to each id, and content saved by
 * SaveUploadAsync is read back by id through GetUploadContentAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Каталог моделей ассистента (ADR-0009). Локальный fallback при недоступном сервере.</summary>
public interface IAiModelCatalog
{
    /// <summary>Идентификатор модели по умолчанию.</summary>
    string DefaultModelId { get; }

    /// <summary>
    /// Returns every model definition; GetModel and GetPricingForModel each resolve one model by
    /// its string id.
    /// </summary>
    IReadOnlyList<AiModelDefinition> GetAll();

    /// <summary>
    /// The return type is not nullable, so callers get no null for an unknown id; how that case is
    /// handled rests with the implementation.
    /// </summary>
    AiModelDefinition GetModel(string modelId);

    TokenPricingOptions GetPricingForModel(string modelId);
}

/// <summary>API ассистента.</summary>
public interface IAssistantApiClient
{
    /// <summary>
    /// The nullable result gives callers a case with no response at all, apart from any contents of
    /// a response.
    /// </summary>
    Task<DTO.Assistant.AssistantPingResponse?> PingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Generic estimate and run over one request type; the typed pairs below use their own request
    /// and result types per task.
    /// </summary>
    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateAsync(
        DTO.Assistant.AssistantEstimateRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantRunResponse?> RunAsync(
        DTO.Assistant.AssistantRunRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>История сессий текущего пользователя.</summary>
    Task<DTO.Assistant.AssistantSessionsPageDto?> GetSessionsAsync(
        AssistantTaskType? taskType,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    /// <summary>Детали сессии с входными данными.</summary>
    Task<DTO.Assistant.AssistantSessionDetailDto?> GetSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports the outcome as a bool rather than returning data.
    /// </summary>
    Task<bool> DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Загрузка файла для последующей обработки (ADR-0011, режим remote).</summary>
    Task<DTO.Assistant.AssistantUploadResponse?> UploadAsync(
        Stream content,
        string fileName,
        string? contentType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Estimate and run take the same request type, so one request object can be priced first and
    /// then passed unchanged to RunDocumentAnalysisAsync; the same holds for each later pair.
    /// </summary>
    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateDocumentAnalysisAsync(
        DTO.Assistant.DocumentAnalysisRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Wraps the task-specific result in AssistantTaskResult, a wrapper every typed run method
    /// below shares.
    /// </summary>
    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.DocumentAnalysisResult>?> RunDocumentAnalysisAsync(
        DTO.Assistant.DocumentAnalysisRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateDefensePrepAsync(
        DTO.Assistant.DefensePrepRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.DefensePrepResult>?> RunDefensePrepAsync(
        DTO.Assistant.DefensePrepRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimatePracticePackAsync(
        DTO.Assistant.PracticePackRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.PracticePackResult>?> RunPracticePackAsync(
        DTO.Assistant.PracticePackRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateResumeAsync(
        DTO.Assistant.ResumeRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.ResumeResult>?> RunResumeAsync(
        DTO.Assistant.ResumeRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateInterviewAsync(
        DTO.Assistant.InterviewStartRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens an interview; each following turn goes through NextInterviewAsync with that session's
    /// Guid.
    /// </summary>
    Task<DTO.Assistant.InterviewSessionResponse?> StartInterviewAsync(
        DTO.Assistant.InterviewStartRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.InterviewSessionResponse?> NextInterviewAsync(
        Guid sessionId,
        DTO.Assistant.InterviewNextRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimateExamAsync(
        DTO.Assistant.ExamRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.ExamResult>?> RunExamAsync(
        DTO.Assistant.ExamRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantEstimateResponse?> EstimatePresentationAsync(
        DTO.Assistant.PresentationRequest request,
        CancellationToken cancellationToken = default);

    Task<DTO.Assistant.AssistantTaskResult<DTO.Assistant.PresentationResult>?> RunPresentationAsync(
        DTO.Assistant.PresentationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the PPTX into a stream the caller supplies, so opening, positioning and disposing
    /// destination stay with the caller.
    /// </summary>
    Task DownloadPresentationPptxAsync(
        Guid sessionId,
        Stream destination,
        CancellationToken cancellationToken = default);

    /// <summary>DOCX с речью для защиты (Plus).</summary>
    Task DownloadPresentationSpeechAsync(
        Guid sessionId,
        Stream destination,
        CancellationToken cancellationToken = default);
}

/// <summary>Биллинг ассистента: провайдер-agnostic операции списания/возврата.</summary>
public interface IAssistantBillingService
{
    /// <summary>Оценить стоимость запуска без списания.</summary>
    Task<DTO.Assistant.AssistantEstimateResponse> EstimateAsync(
        DTO.Assistant.AssistantEstimateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Запустить задачу: списать предоплату и создать сессию.</summary>
    Task<DTO.Assistant.AssistantRunResponse> RunAsync(
        string userId,
        DTO.Assistant.AssistantRunRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>История сессий ассистента пользователя.</summary>
public interface IAssistantSessionRepository
{
    /// <summary>
    /// Takes the owner's userId along with the session id, and a null result covers the case of no
    /// session for that pair.
    /// </summary>
    Task<AssistantSession?> GetByIdAsync(string userId, Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page of the owner's history, optionally narrowed by taskType, sized by page and
    /// pageSize.
    /// </summary>
    Task<DTO.Assistant.AssistantSessionsPageDto> GetPageAsync(
        string userId,
        AssistantTaskType? taskType,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<AssistantSession> CreateAsync(AssistantSession session, CancellationToken cancellationToken = default);

    Task UpdateAsync(AssistantSession session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Like GetByIdAsync, it needs owner and id together; the bool tells whether a session was
    /// deleted.
    /// </summary>
    Task<bool> DeleteAsync(string userId, Guid sessionId, CancellationToken cancellationToken = default);
}

/// <summary>Загрузки ассистента с TTL (ADR-0011).</summary>
public interface IAssistantUploadService
{
    /// <summary>
    /// Server-side counterpart of UploadAsync, storing content under the userId that
    /// GetUploadContentAsync later checks.
    /// </summary>
    Task<DTO.Assistant.AssistantUploadResponse> SaveUploadAsync(
        string userId,
        Stream content,
        string fileName,
        string? contentType,
        CancellationToken cancellationToken = default);

    /// <summary>Содержимое загрузки для запуска задачи (владелец + TTL).</summary>
    Task<(string Content, string? SourceFileName, int CharCount)?> GetUploadContentAsync(
        string userId,
        Guid uploadId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Expired uploads are removed only when this runs; until then the TTL check in
    /// GetUploadContentAsync keeps them from being read.
    /// </summary>
    Task<int> CleanupExpiredAsync(CancellationToken cancellationToken = default);
}

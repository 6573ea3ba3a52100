/*
 * Defines the contract for assistant workflows. Most task kinds have a paired Estimate and Run
 * method taking the same request type, and most Run methods return the task's result wrapped in
 * AssistantTaskResult. Interviews instead use a start call and a next call keyed by session id.
 * The remaining members download presentation files by session id into a caller-supplied stream,
 * page and delete sessions, and upload file content.
 */
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Infrastructure.Services;

public interface IAssistantWorkflowOrchestrator
{
    /// <summary>
    /// Estimate and Run share one request type, so a caller can estimate with the exact request it
    /// will run.
    /// </summary>
    Task<AssistantEstimateResponse> EstimateAsync(AssistantEstimateRequest request, CancellationToken cancellationToken = default);
    Task<AssistantRunResponse> RunAsync(AssistantRunRequest request, CancellationToken cancellationToken = default);

    // Document analysis
    Task<AssistantEstimateResponse> EstimateDocumentAnalysisAsync(DocumentAnalysisRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<DocumentAnalysisResult>> RunDocumentAnalysisAsync(DocumentAnalysisRequest request, CancellationToken cancellationToken = default);

    // Defense prep
    Task<AssistantEstimateResponse> EstimateDefensePrepAsync(DefensePrepRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<DefensePrepResult>> RunDefensePrepAsync(DefensePrepRequest request, CancellationToken cancellationToken = default);

    // Practice pack
    Task<AssistantEstimateResponse> EstimatePracticePackAsync(PracticePackRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<PracticePackResult>> RunPracticePackAsync(PracticePackRequest request, CancellationToken cancellationToken = default);

    // Resume
    Task<AssistantEstimateResponse> EstimateResumeAsync(ResumeRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<ResumeResult>> RunResumeAsync(ResumeRequest request, CancellationToken cancellationToken = default);

    // Interview (multi-step)
    Task<AssistantEstimateResponse> EstimateInterviewAsync(InterviewStartRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Opens an interview; unlike the other tasks it returns a session response instead of a task
    /// result.
    /// </summary>
    Task<InterviewSessionResponse> StartInterviewAsync(InterviewStartRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Continues the interview identified by sessionId with the next request.
    /// </summary>
    Task<InterviewSessionResponse> NextInterviewAsync(Guid sessionId, InterviewNextRequest request, CancellationToken cancellationToken = default);

    // Exam
    Task<AssistantEstimateResponse> EstimateExamAsync(ExamRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<ExamResult>> RunExamAsync(ExamRequest request, CancellationToken cancellationToken = default);

    // Presentation
    Task<AssistantEstimateResponse> EstimatePresentationAsync(PresentationRequest request, CancellationToken cancellationToken = default);
    Task<AssistantTaskResult<PresentationResult>> RunPresentationAsync(PresentationRequest request, CancellationToken cancellationToken = default);

    // Presentation PPTX download
    Task DownloadPresentationPptxAsync(Guid sessionId, Stream destination, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the speech for the same presentation session into the caller's stream.
    /// </summary>
    Task DownloadPresentationSpeechAsync(Guid sessionId, Stream destination, CancellationToken cancellationToken = default);

    // Sessions
    Task<AssistantSessionsPageDto> GetSessionsAsync(AssistantTaskType? taskType, int page, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports the outcome of deleting the session as a bool.
    /// </summary>
    Task<bool> DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the raw stream together with its file name and content type.
    /// </summary>
    Task<AssistantUploadResponse> UploadAsync(Stream content, string fileName, string contentType, CancellationToken cancellationToken = default);
}

/*
 * Implements the assistant workflow interface by forwarding every call, with the same arguments
 * and cancellation token, to an injected IAssistantApiClient. Each method returns the client's
 * task directly instead of awaiting it, so results, exceptions and cancellation come straight from
 * the client. Nothing is checked, retried or transformed in between. The only state is the client
 * reference. Any ordering a caller needs, such as estimating before running or starting an
 * interview before calling NextInterviewAsync, has to be enforced by the caller, because nothing
 * in this layer checks it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services
{
    public sealed class AssistantWorkflowOrchestrator : IAssistantWorkflowOrchestrator
    {
        /// <summary>
        /// This is the only field. The constructor does not null-check it, so a null client fails
        /// on the first forwarded call rather than at construction.
        /// </summary>
        private readonly IAssistantApiClient _client;

        public AssistantWorkflowOrchestrator(IAssistantApiClient client)
        {
            _client = client;
        }

        public Task<AssistantEstimateResponse> EstimateAsync(
            AssistantEstimateRequest request,
            CancellationToken cancellationToken = default)
        {
            // Returning the task without async/await avoids an extra state machine. The trade-off
            // is that an exception the client throws synchronously surfaces at this call, not when
            // the task is awaited.
            return _client.EstimateAsync(request, cancellationToken);
        }

        public Task<AssistantRunResponse> RunAsync(
            AssistantRunRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimateDocumentAnalysisAsync(
            DocumentAnalysisRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimateDocumentAnalysisAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<DocumentAnalysisResult>> RunDocumentAnalysisAsync(
            DocumentAnalysisRequest request,
            CancellationToken cancellationToken = default)
        {
            // The run and estimate calls for each task type pass through unchanged, so the request
            // object reaches the client exactly as the caller built it.
            return _client.RunDocumentAnalysisAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimateDefensePrepAsync(
            DefensePrepRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimateDefensePrepAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<DefensePrepResult>> RunDefensePrepAsync(
            DefensePrepRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunDefensePrepAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimatePracticePackAsync(
            PracticePackRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimatePracticePackAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<PracticePackResult>> RunPracticePackAsync(
            PracticePackRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunPracticePackAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimateResumeAsync(
            ResumeRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimateResumeAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<ResumeResult>> RunResumeAsync(
            ResumeRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunResumeAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimateInterviewAsync(
            InterviewStartRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimateInterviewAsync(request, cancellationToken);
        }

        public Task<InterviewSessionResponse> StartInterviewAsync(
            InterviewStartRequest request,
            CancellationToken cancellationToken = default)
        {
            // The interview calls are forwarded separately, and the session id a caller passes to
            // NextInterviewAsync reaches the client untouched.
            return _client.StartInterviewAsync(request, cancellationToken);
        }

        public Task<InterviewSessionResponse> NextInterviewAsync(
            Guid sessionId,
            InterviewNextRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.NextInterviewAsync(sessionId, request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimateExamAsync(
            ExamRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimateExamAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<ExamResult>> RunExamAsync(
            ExamRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunExamAsync(request, cancellationToken);
        }

        public Task<AssistantEstimateResponse> EstimatePresentationAsync(
            PresentationRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.EstimatePresentationAsync(request, cancellationToken);
        }

        public Task<AssistantTaskResult<PresentationResult>> RunPresentationAsync(
            PresentationRequest request,
            CancellationToken cancellationToken = default)
        {
            return _client.RunPresentationAsync(request, cancellationToken);
        }

        /// <summary>
        /// The downloads write into the caller's stream. This layer adds nothing around the copy,
        /// so the stream's position and lifetime stay with the caller.
        /// </summary>
        public Task DownloadPresentationPptxAsync(
            Guid sessionId,
            Stream destination,
            CancellationToken cancellationToken = default)
        {
            return _client.DownloadPresentationPptxAsync(sessionId, destination, cancellationToken);
        }

        /// <summary>
        /// The expression-bodied members from here down behave the same as the block-bodied ones
        /// above: each returns the client's task directly.
        /// </summary>
        public Task DownloadPresentationSpeechAsync(
            Guid sessionId,
            Stream destination,
            CancellationToken cancellationToken = default) =>
            _client.DownloadPresentationSpeechAsync(sessionId, destination, cancellationToken);

        /// <summary>
        /// The paging arguments and the optional task type filter are passed on without validation,
        /// so whatever limits apply are those of the client and the server.
        /// </summary>
        public Task<AssistantSessionsPageDto> GetSessionsAsync(
            AssistantTaskType? taskType,
            int page,
            int pageSize,
            CancellationToken cancellationToken = default) =>
            _client.GetSessionsAsync(taskType, page, pageSize, cancellationToken);

        /// <summary>
        /// The bool comes back from the client unchanged; a false result is not turned into an
        /// exception here.
        /// </summary>
        public Task<bool> DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
            _client.DeleteSessionAsync(sessionId, cancellationToken);

        /// <summary>
        /// The content stream, file name and content type are handed on as given; this layer
        /// neither reads nor rewinds the stream.
        /// </summary>
        public Task<AssistantUploadResponse> UploadAsync(
            Stream content,
            string fileName,
            string contentType,
            CancellationToken cancellationToken = default) =>
            _client.UploadAsync(content, fileName, contentType, cancellationToken);
    }
}

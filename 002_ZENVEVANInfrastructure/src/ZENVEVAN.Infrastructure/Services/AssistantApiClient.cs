/*
 * Calls the assistant HTTP API through an injected HttpClient, with one method per endpoint.
 * Nearly every method follows the same path: send a GET, POST or DELETE to a relative route, pass
 * the response to EnsureSuccessOrThrowApiErrorAsync, then read the JSON body into the matching DTO
 * or copy it to a caller stream. Most task types come in pairs. The estimate call posts to a route
 * ending in /estimate, and the run call posts the same request type to that route without the
 * suffix. Apart from the HttpClient and the static JSON options, the class keeps no state between
 * calls, and nothing here requires an estimate before a run.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services
{
    /// <summary>
    /// Every route is relative, so it resolves against the HttpClient's BaseAddress. Because no
    /// route starts with a slash, a base path such as /v1/ keeps its last segment only if it ends
    /// with a slash; a base path of /v1 would have that segment replaced by the route.
    /// </summary>
    public sealed class AssistantApiClient : IAssistantApiClient
    {
        /// <summary>
        /// Case-insensitive matching lets PascalCase or camelCase property names bind to the same
        /// DTO properties. Only PingAsync passes these options; every other read calls
        /// ReadFromJsonAsync without options and so uses the library's web defaults.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The client is injected and never disposed here, so its lifetime and BaseAddress belong
        /// to whoever creates it. The relative routes below need BaseAddress to be set, or
        /// HttpClient throws when sending.
        /// </summary>
        private readonly HttpClient _http;

        public AssistantApiClient(HttpClient http)
        {
            _http = http;
        }

        public async Task<AssistantPingResponse> PingAsync(CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps each continuation off any captured synchronization
            // context. A caller that blocks on one of these tasks from a UI thread therefore does
            // not deadlock on these awaits.
            var response = await _http.GetAsync("api/assistant/ping", cancellationToken).ConfigureAwait(false);
            // The status check runs before the body is read, so an error response goes to the
            // helper instead of being parsed as a ping DTO.
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantPingResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// EstimateAsync and RunAsync form the general pair. The task-specific pairs further down
        /// post to their own routes with their own request types.
        /// </summary>
        public async Task<AssistantEstimateResponse> EstimateAsync(
            AssistantEstimateRequest request,
            CancellationToken cancellationToken = default)
        {
            // PostAsJsonAsync without options serializes the request body with the library's web
            // defaults, which produce camelCase property names.
            var response = await _http.PostAsJsonAsync("api/assistant/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantRunResponse> RunAsync(
            AssistantRunRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/run", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantRunResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The query string is built by hand. Page and pageSize are sent exactly as given with no
        /// range check here, so zero or negative values reach the server unchanged.
        /// </summary>
        public async Task<AssistantSessionsPageDto> GetSessionsAsync(
            AssistantTaskType? taskType,
            int page,
            int pageSize,
            CancellationToken cancellationToken = default)
        {
            var url = $"api/assistant/sessions?page={page}&pageSize={pageSize}";
            // A null taskType leaves out the type filter. Otherwise the enum is sent as its
            // integer value rather than its name, so page 1, size 20 and a member whose value is 3
            // give page=1&pageSize=20&type=3.
            if (taskType.HasValue)
                url += $"&type={(int)taskType.Value}";

            var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantSessionsPageDto>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantSessionDetailDto?> GetSessionAsync(Guid sessionId,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.GetAsync($"api/assistant/sessions/{sessionId}", cancellationToken)
                .ConfigureAwait(false);
            // A 404 is turned into null before the success check runs. A missing session is
            // therefore a normal result, and only other error statuses reach the helper.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantSessionDetailDto>(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the outcome as a bool instead of using the error helper. Any 2xx status gives
        /// true, and every other status, including 404, gives false. Transport failures and
        /// cancellation still surface as exceptions from DeleteAsync.
        /// </summary>
        public async Task<bool> DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        {
            var response = await _http.DeleteAsync($"api/assistant/sessions/{sessionId}", cancellationToken)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        public async Task<AssistantUploadResponse> UploadAsync(
            Stream content,
            string fileName,
            string contentType,
            CancellationToken cancellationToken = default)
        {
            // Disposing the form at the end of the method also disposes the StreamContent part
            // added to it, so the upload must complete within this call.
            using var form = new MultipartFormDataContent();
            var streamContent = new StreamContent(content);
            // The MediaTypeHeaderValue constructor rejects a malformed media type. contentType
            // must therefore be a bare type such as application/pdf, with no parameters appended.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The part is sent under the form field name "file", with fileName as the part's
            // filename.
            form.Add(streamContent, "file", fileName);

            var response = await _http.PostAsync("api/assistant/uploads", form, cancellationToken).ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantUploadResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The document analysis, defense prep, practice pack, resume, exam and presentation
        /// methods all share one shape. The estimate posts to .../estimate and returns
        /// AssistantEstimateResponse, and the run posts the same request to the base route and
        /// returns an AssistantTaskResult wrapping the task-specific result.
        /// </summary>
        public async Task<AssistantEstimateResponse> EstimateDocumentAnalysisAsync(
            DocumentAnalysisRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http
                .PostAsJsonAsync("api/assistant/document-analysis/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<DocumentAnalysisResult>> RunDocumentAnalysisAsync(
            DocumentAnalysisRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/document-analysis", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<DocumentAnalysisResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimateDefensePrepAsync(
            DefensePrepRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/defense-prep/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<DefensePrepResult>> RunDefensePrepAsync(
            DefensePrepRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/defense-prep", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<DefensePrepResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimatePracticePackAsync(
            PracticePackRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/practice/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<PracticePackResult>> RunPracticePackAsync(
            PracticePackRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/practice", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<PracticePackResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimateResumeAsync(
            ResumeRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/resume/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<ResumeResult>> RunResumeAsync(
            ResumeRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/resume", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<ResumeResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimateInterviewAsync(
            InterviewStartRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/interview/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The interview has no single run call. StartInterviewAsync opens a session and
        /// NextInterviewAsync advances it, and both return InterviewSessionResponse.
        /// </summary>
        public async Task<InterviewSessionResponse> StartInterviewAsync(
            InterviewStartRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/interview/start", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<InterviewSessionResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<InterviewSessionResponse> NextInterviewAsync(
            Guid sessionId,
            InterviewNextRequest request,
            CancellationToken cancellationToken = default)
        {
            // The session id goes into the route and the InterviewNextRequest goes as the JSON
            // body. An unknown id is left for the server and the error helper to handle.
            var response = await _http
                .PostAsJsonAsync($"api/assistant/interview/{sessionId}/next", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<InterviewSessionResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimateExamAsync(
            ExamRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/exam/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<ExamResult>> RunExamAsync(
            ExamRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/exam", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<ExamResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantEstimateResponse> EstimatePresentationAsync(
            PresentationRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/presentation/estimate", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<AssistantEstimateResponse>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<AssistantTaskResult<PresentationResult>> RunPresentationAsync(
            PresentationRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _http.PostAsJsonAsync("api/assistant/presentation", request, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content
                .ReadFromJsonAsync<AssistantTaskResult<PresentationResult>>(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task DownloadPresentationPptxAsync(
            Guid sessionId,
            Stream destination,
            CancellationToken cancellationToken = default)
        {
            // HttpCompletionOption.ResponseHeadersRead makes GetAsync return as soon as the
            // headers arrive. The file body is then streamed into destination instead of first
            // being buffered whole in memory.
            var response = await _http
                .GetAsync($"api/assistant/sessions/{sessionId}/artifact/pptx", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            // Bytes are written from destination's current position. The stream is not rewound,
            // flushed or closed here, which leaves all three to the caller.
            await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }

        public async Task DownloadPresentationSpeechAsync(
            Guid sessionId,
            Stream destination,
            CancellationToken cancellationToken = default)
        {
            // The using disposes the response, and with it the streamed body, once the copy
            // finishes or throws.
            using var response = await _http
                .GetAsync($"api/assistant/sessions/{sessionId}/artifact/speech", HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            // As with the pptx download, destination is written from its current position and left
            // open for the caller.
            await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }
    }
}

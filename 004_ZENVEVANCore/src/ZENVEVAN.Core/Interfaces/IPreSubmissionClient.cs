/*
 * Contract for the pre-submission service: quote an estimate, run a fix task, and download result
 * bytes by session id.
 */
using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

public interface IPreSubmissionClient
{
    Task<AssistantEstimateResponse> QuoteAsync(PreSubmissionRequest request, CancellationToken token = default);
    Task<AssistantTaskResult<PreSubmissionFixResult>> FixAsync(PreSubmissionRequest request, CancellationToken token = default);
    Task<byte[]> DownloadAsync(Guid sessionId, CancellationToken token = default);
}

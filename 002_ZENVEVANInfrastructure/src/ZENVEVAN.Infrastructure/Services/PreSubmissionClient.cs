/*
 * Sends pre-submission quote and fix requests as JSON and downloads a session's DOCX. QuoteAsync
 * and FixAsync share PostAsync, which builds the path from an action name, converts a failed
 * status into an API error and rejects a null body. DownloadAsync buffers the download in memory,
 * rewinds it, validates it as DOCX and only then returns the bytes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.FileParsing;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Typed transport for final pre-submission quote/fix operations and DOCX download.</summary>
public sealed class PreSubmissionClient : IPreSubmissionClient
{
    private readonly HttpClient http;

    public PreSubmissionClient(HttpClient http)
    {
        this.http = http;
    }

    public Task<AssistantEstimateResponse> QuoteAsync(PreSubmissionRequest request, CancellationToken token = default) =>
        PostAsync<AssistantEstimateResponse>("quote", request, token);

    public Task<AssistantTaskResult<PreSubmissionFixResult>> FixAsync(PreSubmissionRequest request, CancellationToken token = default) =>
        PostAsync<AssistantTaskResult<PreSubmissionFixResult>>("fix", request, token);

    private async Task<T> PostAsync<T>(string action, PreSubmissionRequest request, CancellationToken token)
    {
        // The relative path resolves against the injected HttpClient's BaseAddress, e.g. action
        // "fix" posts to api/pre-submission/fix.
        using var response = await http.PostAsJsonAsync($"api/pre-submission/{action}", request, token);
        await response.EnsureSuccessOrThrowApiErrorAsync(token);
        // A body that deserializes to null, such as the JSON literal null, becomes
        // InvalidDataException "empty_response".
        return await response.Content.ReadFromJsonAsync<T>(token)
               ?? throw new InvalidDataException("empty_response");
    }

    public async Task<byte[]> DownloadAsync(Guid sessionId, CancellationToken token = default)
    {
        using var buffer = new MemoryStream();
        await ArtifactDownload.CopyAsync(
                http,
                $"api/pre-submission/sessions/{sessionId}/docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                buffer,
                token)
            .ConfigureAwait(false);
        // Copying leaves the stream positioned at its end, and validation must read from the
        // start.
        buffer.Position = 0;
        FileParserService.ValidateDocxStream(buffer, token);
        return buffer.ToArray();
    }
}

/*
 * Wraps the server's generation review endpoints for one injected HttpClient. Each JSON call sends
 * the request and turns a non-success status into an exception via
 * EnsureSuccessOrThrowApiErrorAsync. It then deserializes the body, throwing InvalidDataException
 * with a short code when the body reads as null. SaveDocxAsync does not write to the target path
 * itself. It gives GeneratedFile.PublishAsync a delegate that downloads into a temporary path,
 * along with GeneratedFile.ValidateDocx.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class GenerationReviewClient(HttpClient http) : IGenerationReviewClient
{
    private static readonly JsonSerializerOptions MaterialJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public Task SaveDocxAsync(int historyId, int version, string path, CancellationToken token = default) =>
        GeneratedFile.PublishAsync(
            path,
            async temporary =>
            {
                // The stream is disposed when the delegate completes, closing the temporary file.
                await using FileStream stream = File.Create(temporary);
                // Downloads the review for the requested version, passing the expected Word
                // document media type.
                await ArtifactDownload.CopyAsync(
                    http,
                    $"/api/generation/{historyId}/review/docx?version={version}",
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    stream,
                    token);
            },
            GeneratedFile.ValidateDocx,
            token);

    public async Task<GenerationReviewRepair> QuoteAsync(
        GenerationRequest request,
        CancellationToken token = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            "/api/generation/review-quote", request, token);
        // The status is checked before the body is read, so an API error never reaches
        // deserialization.
        await response.EnsureSuccessOrThrowApiErrorAsync(token);
        // Uses its own error code, review_quote_unavailable, so a missing quote can be told apart
        // from the review_empty_response of the other calls.
        return await response.Content.ReadFromJsonAsync<GenerationReviewRepair>(token)
            ?? throw new InvalidDataException("review_quote_unavailable");
    }

    public async Task<GenerationReview> RepairAsync(
        int historyId,
        GenerationReviewRepairRequest request,
        CancellationToken token = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            $"/api/generation/{historyId}/review/repair", request, token);
        await response.EnsureSuccessOrThrowApiErrorAsync(token);
        // Repair returns the updated review, parsed with the default reader options.
        return await response.Content.ReadFromJsonAsync<GenerationReview>(token)
            ?? throw new InvalidDataException("review_empty_response");
    }

    /// <summary>
    /// A plain GET with no request body; it returns the current review for the history entry.
    /// </summary>
    public async Task<GenerationReview> GetAsync(int historyId, CancellationToken token = default)
    {
        using HttpResponseMessage response = await http.GetAsync(
            $"/api/generation/{historyId}/review", token);
        await response.EnsureSuccessOrThrowApiErrorAsync(token);
        return await response.Content.ReadFromJsonAsync<GenerationReview>(token)
            ?? throw new InvalidDataException("review_empty_response");
    }

    public async Task<GenerationReview> UpdateAsync(
        int historyId,
        GenerationReviewMutation mutation,
        CancellationToken token = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            $"/api/generation/{historyId}/review/actions", mutation, MaterialJson, token);
        await response.EnsureSuccessOrThrowApiErrorAsync(token);
        return await response.Content.ReadFromJsonAsync<GenerationReview>(token)
            ?? throw new InvalidDataException("review_empty_response");
    }
}

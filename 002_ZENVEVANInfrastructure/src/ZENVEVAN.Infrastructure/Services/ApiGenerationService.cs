/*
 * Sends generation and cost-estimate requests to the server. GenerateAsync first runs the local
 * validator and returns a failed GenerationResult without any HTTP call if the validator rejects
 * the request. Otherwise it posts the request and lets ReadFailureAsync sort non-success responses
 * into business refusals or thrown HttpRequestExceptions. A refusal comes back as a failed result
 * carrying the server's code. EstimateCostAsync skips validation and relies on the shared error
 * check. ReadFailureAsync is internal static and generic over the result type, so other clients
 * can reuse the same split.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Генерация работы через API: POST /api/generation (результат), POST /api/generation/estimate (стоимость).
/// Бизнес-отказы сервера ({"code":...}) возвращаются как неуспешный GenerationResult с кодом в ErrorMessage.
/// </summary>
public sealed class ApiGenerationService : IGenerationCoordinator
{
    private readonly HttpClient _http;
    private readonly IGenerationRequestValidator _validator;
    private readonly ILogger<ApiGenerationService> _logger;

    public ApiGenerationService(HttpClient http, IGenerationRequestValidator validator, ILogger<ApiGenerationService> logger)
    {
        _http = http;
        _validator = validator;
        _logger = logger;
    }

    public async Task<GenerationResult> GenerateAsync(GenerationRequest request, CancellationToken cancellationToken = default, IProgress<int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!_validator.Validate(request, out var error))
            return new GenerationResult { Success = false, ErrorMessage = error };

        // Progress is coarse: 5 before the request, 90 once the response arrives, and 100 only
        // after a successful body is read. A server refusal leaves it at 90.
        progress?.Report(5);
        using var response = await _http.PostAsJsonAsync("/api/generation", request, cancellationToken).ConfigureAwait(false);
        progress?.Report(90);
        var failure = await ReadFailureAsync(response, code => new GenerationResult { Success = false, ErrorMessage = code }, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
        {
            _logger.LogWarning("Генерация отклонена сервером: {Code}", failure.ErrorMessage);
            return failure;
        }

        // A JSON null body is treated as a protocol error and thrown as InvalidDataException
        // rather than returned as a failed result.
        var result = await response.Content.ReadFromJsonAsync<GenerationResult>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("generation_result_empty");
        progress?.Report(100);
        return result;
    }

    public async Task<int> EstimateCostAsync(GenerationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await _http.PostAsJsonAsync("/api/generation/estimate", request, cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // Only the Cost field of the estimate is used, and a JSON null body throws
        // InvalidDataException.
        var estimate = await response.Content.ReadFromJsonAsync<CostEstimate>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("estimate_empty");
        return estimate.Cost;
    }

    /// <summary>
    /// null при 2xx; иначе результат-отказ с кодом из тела {"code":...}.
    /// Без кода (сбой сервера/прокси) — HttpRequestException, как у остальных клиентов.
    /// </summary>
    internal static async Task<T?> ReadFailureAsync<T>(HttpResponseMessage response, Func<string, T> fail, CancellationToken cancellationToken)
        where T : class
    {
        // Returns null for any 2xx, so callers can test "failure is not null". For other statuses
        // the body is read as text and an error code extracted. A missing or blank code, or any
        // 5xx status even with a code, throws HttpRequestException carrying the status. Only
        // non-5xx responses with a code become fail(code). Example: 400 with a code gives
        // fail(code), while 503 with a code throws.
        if (response.IsSuccessStatusCode)
            return null;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var code = ApiHttpResponseExtensions.TryParseErrorCode(body);
        if (string.IsNullOrWhiteSpace(code) || response.StatusCode >= HttpStatusCode.InternalServerError)
            throw new HttpRequestException(ApiHttpResponseExtensions.BuildMessage(response.StatusCode, code, body), null, response.StatusCode);
        return fail(code);
    }

    /// <summary>
    /// Shape of the estimate response; only Cost is read.
    /// </summary>
    private sealed class CostEstimate
    {
        public int Cost { get; set; }
    }
}

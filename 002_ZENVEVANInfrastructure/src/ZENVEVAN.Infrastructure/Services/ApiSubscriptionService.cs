/*
 * Wraps the server's subscription endpoints for the client. Every method sends one HTTP call
 * through the injected HttpClient to a path under /api/subscriptions and turns the JSON reply into
 * a DTO. The plain reads use GetFromJsonAsync, which throws on a non-success status. Purchase and
 * cancel instead read the body whatever the status and replace a JSON null body with a failure
 * DTO, so callers get a result object there rather than an exception or null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class ApiSubscriptionService : ISubscriptionClient
{
    /// <summary>
    /// All paths below are relative, so this client needs a BaseAddress before any call; without
    /// one the request throws.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<ApiSubscriptionService> _logger;

    public ApiSubscriptionService(HttpClient httpClient, ILogger<ApiSubscriptionService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyList<SubscriptionPlanDto>> GetPlansAsync(CancellationToken cancellationToken = default)
    {
        // A JSON null body yields an empty list, so this method never returns null.
        return await _httpClient.GetFromJsonAsync<List<SubscriptionPlanDto>>(
            "/api/subscriptions/plans",
            cancellationToken).ConfigureAwait(false) ?? new List<SubscriptionPlanDto>();
    }

    /// <summary>
    /// Unlike the list methods there is no fallback here: a JSON null body comes back as null,
    /// which the nullable return type allows.
    /// </summary>
    public Task<CurrentSubscriptionDto?> GetCurrentAsync(CancellationToken cancellationToken = default) =>
        _httpClient.GetFromJsonAsync<CurrentSubscriptionDto>("/api/subscriptions/current", cancellationToken);

    public Task<SubscriptionUsageResponseDto> GetUsageAsync(CancellationToken cancellationToken = default) =>
        _httpClient.GetFromJsonAsync<SubscriptionUsageResponseDto>("/api/subscriptions/usage", cancellationToken);

    public async Task<IReadOnlyList<SubscriptionTransactionDto>> GetTransactionsAsync(int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // page and pageSize go into the query string unchecked. For example, page 2 and pageSize
        // 20 request transactions?page=2&pageSize=20. A null body becomes an empty list.
        return await _httpClient.GetFromJsonAsync<List<SubscriptionTransactionDto>>(
            $"/api/subscriptions/transactions?page={page}&pageSize={pageSize}",
            cancellationToken).ConfigureAwait(false) ?? new List<SubscriptionTransactionDto>();
    }

    public async Task<SubscriptionPurchaseResponseDto> PurchaseAsync(string planId, string? clientRequestId = null, CancellationToken cancellationToken = default)
    {
        // The status code is not checked before reading, so a JSON body sent with an error status
        // is still parsed into the response DTO.
        var response = await _httpClient.PostAsJsonAsync(
            "/api/subscriptions/purchase",
            new SubscriptionPurchaseRequestDto { PlanId = planId, ClientRequestId = clientRequestId },
            cancellationToken).ConfigureAwait(false);

        // A JSON null body becomes a failure result with a fixed error message instead of null.
        return await response.Content.ReadFromJsonAsync<SubscriptionPurchaseResponseDto>(cancellationToken).ConfigureAwait(false)
               ?? new SubscriptionPurchaseResponseDto { Success = false, ErrorMessage = "Пустой ответ сервера." };
    }

    public async Task<SubscriptionCancelResponseDto> CancelAsync(CancellationToken cancellationToken = default)
    {
        // No request body is sent. As with purchase, the reply is read without a status check and
        // null becomes a failure result.
        var response = await _httpClient.PostAsync("/api/subscriptions/cancel", null, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SubscriptionCancelResponseDto>(cancellationToken).ConfigureAwait(false)
               ?? new SubscriptionCancelResponseDto { Success = false, ErrorMessage = "Пустой ответ сервера." };
    }

    public async Task<SubscriptionRefreshResponseDto> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsync("/api/subscriptions/refresh", null, cancellationToken).ConfigureAwait(false);
        // Unlike purchase and cancel, a non-success status throws HttpRequestException here before
        // the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SubscriptionRefreshResponseDto>(cancellationToken).ConfigureAwait(false);
    }

    public Task<SubscriptionStatusDto> GetStatusAsync(CancellationToken cancellationToken = default) =>
        _httpClient.GetFromJsonAsync<SubscriptionStatusDto>("/api/subscriptions/status", cancellationToken);

    public Task<AssistantTaskAccessDto> GetTaskAccessAsync(AssistantTaskType taskType, CancellationToken cancellationToken = default) =>
        _httpClient.GetFromJsonAsync<AssistantTaskAccessDto>($"/api/subscriptions/access/{taskType}", cancellationToken);
}

/*
 * Client for the server-side ballot balance: each method sends one HTTP call to an /api/ballots
 * endpoint through the injected HttpClient and maps the response to the interface's result. The
 * userId parameters are never put into a request, so the server must find the user from the
 * request itself. Failure handling differs by method: GetBalanceAsync turns server and network
 * failures into -1, SpendBallotsAsync turns 409 Conflict into false, and GetPurchasePackagesAsync
 * returns null on a non-success status. The other calls run EnsureSuccessOrThrowApiErrorAsync
 * before reading the body.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Баланс билетов на сервере. Пользователь определяется по Bearer-токену;
/// userId в сигнатурах — для вызывающих, сервер его не принимает.
/// </summary>
public sealed class ApiBallotService : IBallotService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ApiBallotService> _logger;

    public ApiBallotService(HttpClient httpClient, ILogger<ApiBallotService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns -1 as a sentinel for "balance unknown", so callers must not show it as a real count.
    /// The sentinel comes back for a non-2xx status, a JSON null body, and network failures.
    /// </summary>
    public async Task<int> GetBalanceAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync("/api/ballots/balance", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Balance request failed: {Status}", (int)response.StatusCode);
                return -1;
            }

            var body = await response.Content.ReadFromJsonAsync<BalanceResponse>(cancellationToken).ConfigureAwait(false);
            return body?.Balance ?? -1;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only network errors and timeouts are swallowed here. A TaskCanceledException counts
            // as a timeout only while the caller's token is not cancelled, so the caller's own
            // cancellation still propagates.
            _logger.LogWarning(ex, "Balance unavailable (network)");
            return -1;
        }
    }

    /// <summary>
    /// Sends amount, reason and paymentId as an anonymous JSON object, and userId is not sent.
    /// Nothing is returned, so a refusal reaches the caller only through
    /// EnsureSuccessOrThrowApiErrorAsync.
    /// </summary>
    public async Task AddBallotsAsync(string userId, int amount, string reason, string? paymentId = null, CancellationToken cancellationToken = default)
    {
        // Начисление решает только сервер (по подтверждённому платежу); программа его не обходит.
        using var response = await _httpClient.PostAsJsonAsync("/api/ballots/add", new { amount, reason, paymentId }, cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> SpendBallotsAsync(string userId, int amount, string reason, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/ballots/spend", new { amount, reason }, cancellationToken).ConfigureAwait(false);
        // 409 Conflict is the one refusal returned as false instead of going through the error
        // check. Every other non-success status goes to EnsureSuccessOrThrowApiErrorAsync.
        if (response.StatusCode == HttpStatusCode.Conflict)
            return false;

        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<IReadOnlyList<BallotTransaction>> GetHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default)
    {
        // limit is raised to at least 1, so 0 or a negative value asks for one entry, and there is
        // no upper cap here. A JSON null body yields an empty list.
        using var response = await _httpClient.GetAsync($"/api/ballots/history?limit={Math.Max(1, limit)}", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<List<BallotTransaction>>(cancellationToken).ConfigureAwait(false)
               ?? new List<BallotTransaction>();
    }

    public async Task<IEnumerable<BallotPurchasePackage>?> GetPurchasePackagesAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("/api/ballots/packages", cancellationToken).ConfigureAwait(false);
        // Any non-success status is logged and returned as null, so callers must read null as
        // "catalog unavailable", not as an empty catalog. A JSON null body also gives null.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Purchase catalog unavailable: {Status}", (int)response.StatusCode);
            return null;
        }

        return await response.Content.ReadFromJsonAsync<List<BallotPurchasePackage>>(cancellationToken).ConfigureAwait(false);
    }

    public async Task<BalanceUsageSummary> GetUsageExamplesAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("/api/ballots/usage-examples", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // A JSON null body is replaced by a default BalanceUsageSummary, so this method never
        // returns null.
        return await response.Content.ReadFromJsonAsync<BalanceUsageSummary>(cancellationToken).ConfigureAwait(false)
               ?? new BalanceUsageSummary();
    }

    /// <summary>
    /// Shape of the balance response; only Balance is read.
    /// </summary>
    private sealed class BalanceResponse
    {
        public int Balance { get; set; }
    }
}

/*
 * Posts product analytics events as JSON to the server and swallows every failure. A blank event
 * name is dropped without a request, and a non-success status or any exception is only logged at
 * Debug level, so TrackAsync does not throw to its callers.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Отправка продуктовых событий на сервер (POST /api/analytics/events). Ошибки не доходят до вызывающих.</summary>
public sealed class ProductAnalyticsService : IProductAnalyticsService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ProductAnalyticsService> _logger;

    public ProductAnalyticsService(HttpClient httpClient, ILogger<ProductAnalyticsService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task TrackAsync(string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(eventName))
            return;

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                "/api/analytics/events",
                new { eventName, properties = properties ?? new Dictionary<string, string>() },
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                _logger.LogDebug("Analytics event {Event} refused: {Status}", eventName, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Analytics event {Event} not sent", eventName);
        }
    }
}

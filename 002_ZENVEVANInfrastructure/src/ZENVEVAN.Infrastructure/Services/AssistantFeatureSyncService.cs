/*
 * Pulls assistant feature switches from the server and writes them into the shared
 * AssistantOptions.Features object, changing it in place rather than replacing it. A network or
 * JSON failure is logged and leaves every flag unchanged, and a JSON null response does the same
 * without logging. Each known key sets one flag, and unknown keys are logged at debug level and
 * skipped. Flags absent from the response keep their current values.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Subscriptions;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Включённость функций ассистента с сервера (ADR-0020 §6): GET api/assistant/features
/// переписывает флаги в общем <see cref="AssistantOptions"/>, который читают экраны (HomeViewModel).
/// Ключи, которых нет в ответе, сохраняют значение из настроек.
/// </summary>
public sealed class AssistantFeatureSyncService : IAssistantFeatureSyncService
{
    private readonly HttpClient _httpClient;
    private readonly AssistantOptions _options;
    private readonly ILogger<AssistantFeatureSyncService> _logger;

    public AssistantFeatureSyncService(HttpClient httpClient, AssistantOptions options, ILogger<AssistantFeatureSyncService> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    public async Task SyncFromServerAsync(CancellationToken cancellationToken = default)
    {
        List<AssistantFeatureQuotaDto>? features;
        try
        {
            // Unlike the other clients, this path has no leading slash, so it resolves relative to
            // the BaseAddress path rather than the host root.
            features = await _httpClient.GetFromJsonAsync<List<AssistantFeatureQuotaDto>>("api/assistant/features", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            // Only HttpRequestException and JsonException are caught; cancellation and timeouts
            // propagate to the caller.
            _logger.LogWarning(ex, "Assistant features sync failed; local flags kept");
            return;
        }

        if (features is null)
            return;

        // Writes go straight to the shared options instance, so each flag changes as it is
        // reached. If a key appears twice in the response, the last entry wins.
        var flags = _options.Features;
        foreach (var feature in features)
        {
            var enabled = feature.Enabled;
            switch (feature.FeatureKey)
            {
                case SubscriptionFeatureCatalog.DocumentAnalysis: flags.DocumentAnalysis = enabled; break;
                case SubscriptionFeatureCatalog.DefensePrep: flags.DefensePrep = enabled; break;
                case SubscriptionFeatureCatalog.Practice: flags.PracticePack = enabled; break;
                case SubscriptionFeatureCatalog.Exam: flags.Exam = enabled; break;
                case SubscriptionFeatureCatalog.Resume: flags.Resume = enabled; break;
                case SubscriptionFeatureCatalog.Interview: flags.Interview = enabled; break;
                case SubscriptionFeatureCatalog.Presentation: flags.Presentation = enabled; break;
                case SubscriptionFeatureCatalog.KnowledgeBase: flags.KnowledgeBase = enabled; break;
                case SubscriptionFeatureCatalog.Mentor: flags.Mentor = enabled; break;
                default: _logger.LogDebug("Unknown assistant feature key {Key}", feature.FeatureKey); break;
            }
        }
    }
}

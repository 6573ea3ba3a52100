/*
 * Reads and writes the user's generation history through /api/history and keeps a cache on disk
 * with one JSON file per entry. Within this service, GetByIdAsync is the only cache reader. It
 * writes each fetched entry to the cache, deletes the cached file on 404, and falls back to the
 * cached copy when the request fails without an HTTP status. DeleteAsync also removes the cached
 * file, while list and page reads do not touch the cache. HistoryLocalCache is static with a
 * settable directory, so every caller in the process shares one location.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// История генераций пользователя на сервере (/api/history). Открытые записи кэшируются локально
/// (HistoryLocalCache) и читаются из кэша, когда сервер недоступен; кэш чистит HistoryLocalCacheCleanup.
/// </summary>
public sealed class ApiHistoryService : IHistoryRepository
{
    private readonly HttpClient _http;
    private readonly ILogger<ApiHistoryService> _logger;

    public ApiHistoryService(HttpClient http, ILogger<ApiHistoryService> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Sorted newest first by Timestamp on the client, whatever order the server used; a JSON null
    /// body gives an empty list.
    /// </summary>
    public async Task<List<GenerationHistoryEntry>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync("/api/history/all", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        var items = await response.Content.ReadFromJsonAsync<List<GenerationHistoryEntry>>(cancellationToken).ConfigureAwait(false);
        return (items ?? []).OrderByDescending(static e => e.Timestamp).ToList();
    }

    public async Task<PaginatedHistoryResponse> GetPageAsync(int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // Page is raised to at least 1 and pageSize clamped to 1..100 before the query is built.
        // For example, page 0 with pageSize 500 requests page 1 of 100. The clamped values also
        // fill the empty response used when the body is JSON null.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        using var response = await _http.GetAsync($"/api/history?page={page}&pageSize={pageSize}", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<PaginatedHistoryResponse>(cancellationToken).ConfigureAwait(false)
            ?? new PaginatedHistoryResponse { Page = page, PageSize = pageSize };
    }

    public async Task<GenerationHistoryEntry?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        // Non-positive ids return null without any request.
        if (id <= 0) return null;
        try
        {
            using var response = await _http.GetAsync($"/api/history/{id}", cancellationToken).ConfigureAwait(false);
            // A 404 means the entry is gone on the server, so its cached copy is deleted too, and
            // a later offline read will not return it.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                HistoryLocalCache.Delete(id);
                return null;
            }
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
            var entry = await response.Content.ReadFromJsonAsync<GenerationHistoryEntry>(cancellationToken).ConfigureAwait(false);
            // Each successfully fetched entry overwrites its cache file; TryWrite only logs write
            // failures.
            if (entry is not null) HistoryLocalCache.TryWrite(entry, _logger);
            return entry;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            // Нет связи: отдаём запись из локального кэша, если она там есть.
            var cached = HistoryLocalCache.TryRead(id);
            // The filter accepts only an HttpRequestException without a status code, meaning no
            // response was received at all. One that carries a status propagates. With nothing
            // cached, the original exception is rethrown unchanged.
            if (cached is null) throw;
            _logger.LogInformation("История {Id}: сервер недоступен, запись из локального кэша.", id);
            return cached;
        }
    }

    public async Task SaveAsync(GenerationHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using var response = await _http.PostAsJsonAsync("/api/history", entry, cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        var saved = await response.Content.ReadFromJsonAsync<GenerationHistoryEntry>(cancellationToken).ConfigureAwait(false);
        // The server-assigned id is copied back into the caller's entry only when it is positive.
        // The entry is not written to the local cache here.
        if (saved is not null && saved.Id > 0) entry.Id = saved.Id;
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync($"/api/history/{id}", cancellationToken).ConfigureAwait(false);
        // A 404 is accepted as already deleted. Any other status goes through the error check
        // first, and if that check throws, the local cache file is not removed.
        if (response.StatusCode != HttpStatusCode.NotFound)
            await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        HistoryLocalCache.Delete(id);
    }
}

/// <summary>Локальный кэш открытых записей истории: %LocalAppData%/ZENVEVAN/history-cache/{id}.json.</summary>
internal static class HistoryLocalCache
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON, the same defaults ReadFromJsonAsync uses
    /// for the API bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Settable, and PathOf reads it on every call, so a change applies to all later reads, writes
    /// and deletes.
    /// </summary>
    public static string DirectoryPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN", "history-cache");

    /// <summary>
    /// One file per entry, named by id; for example, id 42 maps to 42.json in the cache directory.
    /// </summary>
    public static string PathOf(int id) => Path.Combine(DirectoryPath, $"{id}.json");

    /// <summary>
    /// Creates the directory on demand and overwrites any existing file for the id. Only IO and
    /// access errors are caught and logged; other exceptions propagate.
    /// </summary>
    public static void TryWrite(GenerationHistoryEntry entry, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(PathOf(entry.Id), JsonSerializer.Serialize(entry, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Не удалось записать запись истории {Id} в локальный кэш.", entry.Id);
        }
    }

    public static GenerationHistoryEntry? TryRead(int id) => TryReadFile(PathOf(id));

    /// <summary>
    /// Returns null for a missing file, an unreadable file or invalid JSON, so a corrupt cache
    /// entry behaves like no entry.
    /// </summary>
    public static GenerationHistoryEntry? TryReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<GenerationHistoryEntry>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// IO and access errors are ignored here. A missing cache directory raises
    /// DirectoryNotFoundException, which is an IOException, so it is ignored too.
    /// </summary>
    public static void Delete(int id)
    {
        try { File.Delete(PathOf(id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

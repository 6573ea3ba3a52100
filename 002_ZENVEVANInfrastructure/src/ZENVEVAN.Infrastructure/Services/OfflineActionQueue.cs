/*
 * Keeps a list of pending offline actions in memory and mirrors it to a JSON file named
 * offline-queue.json in a ZENVEVAN folder under local application data. Every operation runs under
 * a single-permit semaphore, and every change rewrites the whole file. The constructor starts
 * loading the file without awaiting the load. Because the load takes the lock first, later calls
 * wait until it finishes. Entries stay in the queue until a caller removes them by id.
 */
using System.Text.Json;
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class OfflineActionQueue : IOfflineActionQueue
{
    private readonly string _queuePath;
    private readonly IAppNetworkState _networkState;
    private readonly ILogger<OfflineActionQueue> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<OfflineActionEntry> _pending = [];

    public OfflineActionQueue(
        ISettingsPersistence settings,
        IAppNetworkState networkState,
        ILogger<OfflineActionQueue> logger)
    {
        _networkState = networkState;
        _logger = logger;
        // Creates the folder if it does not exist, so the file writes below do not fail because
        // the directory is missing.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN");
        Directory.CreateDirectory(dir);
        _queuePath = Path.Combine(dir, "offline-queue.json");
        _ = LoadAsync();
    }

    public async Task EnqueueAsync(string kind, string payloadJson, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _pending.Add(new OfflineActionEntry
            {
                Id = Guid.NewGuid(),
                Kind = kind,
                PayloadJson = payloadJson,
                CreatedAtUtc = DateTime.UtcNow
            });
            await SaveAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<OfflineActionEntry>> PeekAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns a copy, so callers can iterate it while other calls change the queue.
            return [.. _pending];
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Removes every entry with this id. An unknown id changes nothing, but the file is
            // still rewritten.
            _pending.RemoveAll(x => x.Id == id);
            await SaveAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task LoadAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_queuePath))
            {
                return;
            }

            await using var stream = File.OpenRead(_queuePath);
            var items = await JsonSerializer.DeserializeAsync<List<OfflineActionEntry>>(stream).ConfigureAwait(false);
            if (items is not null)
            {
                // A file holding JSON null leaves the list unchanged. Otherwise, the list is
                // replaced with the file's contents.
                _pending.Clear();
                _pending.AddRange(items);
            }
        }
        catch (Exception ex)
        {
            // An unreadable or invalid file is logged and the queue continues from whatever is in
            // memory.
            _logger.LogWarning(ex, "Failed to load offline queue");
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task SaveAsync()
    {
        // Overwrites the file completely. This method takes no lock itself, so callers must
        // already hold it.
        await using var stream = File.Create(_queuePath);
        await JsonSerializer.SerializeAsync(stream, _pending).ConfigureAwait(false);
    }
}

using System.Text.Json;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class LocalDictionaryStore : ILocalDictionaryStore
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _filePath;
    private readonly ILogger<LocalDictionaryStore> _logger;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public LocalDictionaryStore(ILogger<LocalDictionaryStore> logger)
    {
        _logger = logger;
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenveVan", "local-dictionaries");
        Directory.CreateDirectory(appData);
        _filePath = Path.Combine(appData, "entries.json");
    }

    public async Task<IReadOnlyList<LocalTeacherEntry>> GetLocalTeachersAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        return snapshot.Teachers.OrderBy(x => x.FullName).ToList();
    }

    public async Task<IReadOnlyList<LocalWorkTypeEntry>> GetLocalWorkTypesAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        return snapshot.WorkTypes.OrderBy(x => x.Name).ToList();
    }

    public async Task<LocalTeacherEntry> AddLocalTeacherAsync(LocalTeacherEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            if (entry.LocalId == 0)
            {
                entry.LocalId = snapshot.NextTeacherLocalId--;
            }

            entry.CreatedAt = DateTime.UtcNow;
            entry.UploadStatus = LocalUploadStatus.PendingUpload;
            snapshot.Teachers.Add(entry);
            await SaveUnsafeAsync(snapshot, cancellationToken);
            return entry;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<LocalWorkTypeEntry> AddLocalWorkTypeAsync(LocalWorkTypeEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            if (entry.LocalId == 0)
            {
                entry.LocalId = snapshot.NextWorkTypeLocalId--;
            }

            entry.CreatedAt = DateTime.UtcNow;
            entry.UploadStatus = LocalUploadStatus.PendingUpload;
            snapshot.WorkTypes.Add(entry);
            await SaveUnsafeAsync(snapshot, cancellationToken);
            return entry;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateLocalTeacherAsync(LocalTeacherEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            var index = snapshot.Teachers.FindIndex(x => x.LocalId == entry.LocalId);
            if (index < 0)
            {
                throw new KeyNotFoundException($"Local teacher {entry.LocalId} not found.");
            }

            snapshot.Teachers[index] = entry;
            await SaveUnsafeAsync(snapshot, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateLocalWorkTypeAsync(LocalWorkTypeEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            var index = snapshot.WorkTypes.FindIndex(x => x.LocalId == entry.LocalId);
            if (index < 0)
            {
                throw new KeyNotFoundException($"Local work type {entry.LocalId} not found.");
            }

            snapshot.WorkTypes[index] = entry;
            await SaveUnsafeAsync(snapshot, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RemoveLocalTeacherAsync(int localId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            snapshot.Teachers.RemoveAll(x => x.LocalId == localId);
            await SaveUnsafeAsync(snapshot, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RemoveLocalWorkTypeAsync(long localId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            snapshot.WorkTypes.RemoveAll(x => x.LocalId == localId);
            await SaveUnsafeAsync(snapshot, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<LocalTeacherEntry>> GetPendingTeacherUploadsAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        return snapshot.Teachers
            .Where(x => x.UploadStatus is LocalUploadStatus.PendingUpload or LocalUploadStatus.Failed)
            .ToList();
    }

    public async Task<IReadOnlyList<LocalWorkTypeEntry>> GetPendingWorkTypeUploadsAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        return snapshot.WorkTypes
            .Where(x => x.UploadStatus is LocalUploadStatus.PendingUpload or LocalUploadStatus.Failed)
            .ToList();
    }

    public async Task<int> AllocateTeacherLocalIdAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            var localId = snapshot.NextTeacherLocalId--;
            await SaveUnsafeAsync(snapshot, cancellationToken);
            return localId;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<long> AllocateWorkTypeLocalIdAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            var localId = snapshot.NextWorkTypeLocalId--;
            await SaveUnsafeAsync(snapshot, cancellationToken);
            return localId;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<LocalModerationMessageEntry> AddLocalMessageAsync(LocalModerationMessageEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            entry.LocalId = snapshot.NextMessageLocalId++;
            entry.CreatedAt = DateTime.UtcNow;
            entry.UploadStatus = LocalUploadStatus.PendingUpload;
            snapshot.Messages.Add(entry);
            await SaveUnsafeAsync(snapshot, cancellationToken);
            return entry;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<LocalModerationMessageEntry>> GetPendingMessageUploadsAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await LoadAsync(cancellationToken);
        return snapshot.Messages
            .Where(x => x.UploadStatus is LocalUploadStatus.PendingUpload or LocalUploadStatus.Failed)
            .ToList();
    }

    public async Task UpdateLocalMessageAsync(LocalModerationMessageEntry entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await LoadUnsafeAsync(cancellationToken);
            var index = snapshot.Messages.FindIndex(x => x.LocalId == entry.LocalId);
            if (index < 0)
            {
                throw new KeyNotFoundException($"Local message {entry.LocalId} not found.");
            }

            snapshot.Messages[index] = entry;
            await SaveUnsafeAsync(snapshot, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<LocalDictionarySnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnsafeAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load local dictionary store, using empty snapshot");
            return new LocalDictionarySnapshot();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<LocalDictionarySnapshot> LoadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return new LocalDictionarySnapshot();
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var snapshot = await JsonSerializer.DeserializeAsync<LocalDictionarySnapshot>(stream, JsonOptions, cancellationToken);
            return snapshot ?? new LocalDictionarySnapshot();
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to load local dictionary store, using empty snapshot");
            return new LocalDictionarySnapshot();
        }
    }

    private async Task SaveUnsafeAsync(LocalDictionarySnapshot snapshot, CancellationToken cancellationToken)
    {
        var tempPath = _filePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, cancellationToken);
        }

        File.Move(tempPath, _filePath, overwrite: true);
    }
}

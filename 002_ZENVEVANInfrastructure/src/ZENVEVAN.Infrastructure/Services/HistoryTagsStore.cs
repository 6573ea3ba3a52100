/*
 * Keeps user tags for history entries in a JSON file under the local application data folder,
 * keyed by the entry id written as a string. The constructor creates the folder and loads the file
 * once. After that, every read and write goes through the in-memory dictionary under one lock, and
 * each SetTags rewrites the whole file while still holding it, so file writes never interleave.
 * Tags are normalized before storage, and an entry whose tags normalize to nothing is removed
 * rather than stored empty.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Локальное хранилище пользовательских тегов для записей истории (файл рядом с настройками).
/// </summary>
public sealed class HistoryTagsStore : IHistoryTagsStore
{
    private readonly string _filePath;
    private readonly object _lock = new();
    /// <summary>
    /// Set by Load in the constructor; afterwards read and changed only under _lock.
    /// </summary>
    private Dictionary<string, List<string>> _entries = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    public HistoryTagsStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "history-tags.json");
        Load();
    }

    public IReadOnlyList<string> GetTags(int historyEntryId)
    {
        lock (_lock)
        {
            // Returns a copy, so callers cannot change the stored list; an unknown id yields an
            // empty list.
            return _entries.TryGetValue(historyEntryId.ToString(), out var tags) ? tags.ToList() : [];
        }
    }

    public void SetTags(int historyEntryId, IReadOnlyList<string> tags)
    {
        // Normalizing happens outside the lock because it touches only the caller's list.
        var normalized = NormalizeTags(tags);
        lock (_lock)
        {
            if (normalized.Count == 0)
                _entries.Remove(historyEntryId.ToString());
            else
                _entries[historyEntryId.ToString()] = normalized;

            // If the write throws, the in-memory change has already been made and stays.
            Save();
        }
    }

    public IReadOnlyList<string> GetAllKnownTags()
    {
        lock (_lock)
        {
            // Merges the tags of all entries case-insensitively, keeping the first spelling seen,
            // then sorts them.
            return _entries.Values
                .SelectMany(tags => tags)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    private void Load()
    {
        if (!File.Exists(_filePath))
            return;

        try
        {
            var file = JsonSerializer.Deserialize<HistoryTagsFile>(File.ReadAllText(_filePath), JsonOptions);
            _entries = file?.Entries ?? new Dictionary<string, List<string>>();
        }
        catch
        {
            // An unreadable or malformed file starts the store empty, and the next SetTags then
            // overwrites the file with only the new state.
            _entries = new Dictionary<string, List<string>>();
        }
    }

    private void Save()
    {
        var file = new HistoryTagsFile { Entries = _entries };
        var json = JsonSerializer.Serialize(file, JsonOptions);
        File.WriteAllText(_filePath, json);
    }

    private static List<string> NormalizeTags(IReadOnlyList<string> tags)
    {
        var result = new List<string>();
        foreach (var raw in tags)
        {
            // Only leading '#' characters are stripped after trimming, so "  ##Work " becomes
            // "Work"; an inner or trailing '#' stays.
            var tag = raw.Trim().TrimStart('#');
            if (string.IsNullOrWhiteSpace(tag))
                continue;
            // The tag is cut to 32 characters before the duplicate check, so two tags sharing
            // their first 32 characters collapse into one.
            if (tag.Length > 32)
                tag = tag[..32];
            // The case-insensitive check keeps the first spelling: ["Work", "work"] gives
            // ["Work"].
            if (!result.Any(x => x.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                result.Add(tag);
        }

        return result;
    }

    private sealed class HistoryTagsFile
    {
        public Dictionary<string, List<string>> Entries { get; set; } = new();
    }
}

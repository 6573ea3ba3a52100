/*
 * Keeps generation presets in one JSON file, by default under the local application data folder.
 * Every public operation holds the same SemaphoreSlim while it reads the whole file, changes the
 * list in memory and writes the whole list back, so calls on one instance do not interleave. A
 * missing or corrupt file reads as an empty list. Writes go to a temporary file that is then moved
 * over the real one.
 */
using System.Text.Json;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Локальное хранилище наборов параметров генерации (файл рядом с настройками).
/// </summary>
public sealed class GenerationPresetStore : IGenerationPresetStore
{
    /// <summary>
    /// Checked after the saved preset is added. Replacing an existing preset at 50 still succeeds,
    /// while a new 51st preset is refused and nothing is written.
    /// </summary>
    private const int MaxPresets = 50;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;
    /// <summary>
    /// Serializes calls on this instance only.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public GenerationPresetStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN", "generation-presets.json"))
    {
    }

    /// <summary>
    /// Takes any file path; the public constructor passes the default one.
    /// </summary>
    internal GenerationPresetStore(string filePath) => _filePath = filePath;

    public async Task<IReadOnlyList<GenerationPreset>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Newest UpdatedAtUtc first.
            return (await LoadAsync(cancellationToken).ConfigureAwait(false))
                .OrderByDescending(p => p.UpdatedAtUtc).ToList();
        }
        finally { _lock.Release(); }
    }

    public async Task SaveAsync(GenerationPreset preset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (string.IsNullOrWhiteSpace(preset.Name))
            throw new ArgumentException("Укажите название набора.", nameof(preset));
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var presets = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Save is an upsert by Id: any stored preset with the same Id is removed before this
            // one is added.
            presets.RemoveAll(p => p.Id == preset.Id);
            // The name is trimmed and UpdatedAtUtc set on the caller's own object, so the caller
            // sees the stored values.
            preset.Name = preset.Name.Trim();
            preset.UpdatedAtUtc = DateTime.UtcNow;
            presets.Add(preset);
            if (presets.Count > MaxPresets)
                throw new InvalidOperationException($"Можно хранить не более {MaxPresets} наборов.");
            await WriteAsync(presets, cancellationToken).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var presets = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // The file is rewritten only if something was removed; an unknown id changes nothing.
            if (presets.RemoveAll(p => p.Id == id) > 0)
                await WriteAsync(presets, cancellationToken).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    private async Task<List<GenerationPreset>> LoadAsync(CancellationToken cancellationToken)
    {
        // Only JsonException counts as corruption; IO errors while opening or reading propagate. A
        // JSON null document also gives an empty list.
        if (!File.Exists(_filePath)) return [];
        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<List<GenerationPreset>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (JsonException)
        {
            // Повреждённый файл не должен ломать форму генерации: начинаем с пустого списка.
            return [];
        }
    }

    private async Task WriteAsync(List<GenerationPreset> presets, CancellationToken cancellationToken)
    {
        // Creates the parent folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var temporary = _filePath + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, presets, JsonOptions, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _filePath, overwrite: true);
    }
}

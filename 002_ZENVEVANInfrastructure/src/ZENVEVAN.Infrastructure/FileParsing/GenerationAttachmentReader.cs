/*
 * Turns attachment paths into extracted texts, one call at a time, and caches each text by path
 * while the file's size and UTC write time stay the same. A call first evicts cache entries for
 * paths it was not given. It then checks the on-disk sizes against the limit and parses only the
 * files that are uncached or changed. Each collected text adds to a running UTF-8 total that is
 * checked again.
 */
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.FileParsing;

/// <summary>Читает вложения генерации последовательно, с кешем и лимитами.</summary>
public sealed class GenerationAttachmentReader
{
    private IFileParser _parser;
    /// <summary>
    /// Lets only one ReadAsync run at a time, so the plain Dictionary cache is never used by two
    /// calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys are exact paths compared ordinally. An entry is reused only while its stored size and
    /// write time match the file.
    /// </summary>
    private readonly Dictionary<string, (long Size, DateTime Modified, string Text)> _cache =
        new(StringComparer.Ordinal);

    public GenerationAttachmentReader(IFileParser parser) => _parser = parser;
    public async Task<IReadOnlyList<string>> ReadAsync(
        IReadOnlyList<string> paths, CancellationToken token)
    {
        // The 10-attachment cap is checked before waiting on the gate.
        if (paths.Count > 10) throw new InvalidOperationException("Не более 10 вложений.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // ToArray takes a copy of the keys so removing entries does not disturb the
            // enumeration.
            foreach (var old in _cache.Keys.Where(x => !paths.Contains(x)).ToArray())
                _cache.Remove(old);
            // Cheap size check before any parsing; a missing file counts as zero bytes.
            if (paths.Sum(path => Stamp(path).Size)
                > GenerationMaterialLimits.MaxBytes)
                throw new InvalidOperationException("Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.");
            var result = new List<string>(paths.Count);
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                var stamp = Stamp(path);
                if (!_cache.TryGetValue(path, out var cached)
                    || cached.Size != stamp.Size || cached.Modified != stamp.Modified)
                {
                    string text;
                    // Cancellation and the size-limit error pass through as they are. Any other
                    // failure becomes one format error that keeps the cause as its inner
                    // exception.
                    try
                    {
                        text = _parser is IGenerationMaterialParser materialParser
                            ? await materialParser.ParseGenerationMaterialAsync(path, token).ConfigureAwait(false)
                            : await _parser.ParseFileAsync(path, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (InvalidOperationException ex)
                        when (ex.Message == "Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.")
                    { throw; }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            "Не удалось прочитать вложение. Проверьте формат файла и повторите попытку.", ex);
                    }
                    // Stamping again after the parse catches a file rewritten during reading, so
                    // its text is not cached under a stale stamp.
                    var after = Stamp(path);
                    if (after != stamp)
                        throw new InvalidOperationException(
                            "Вложение изменилось во время чтения. Повторите оценку.");
                    if (string.IsNullOrWhiteSpace(text))
                        throw new InvalidOperationException(
                            "Вложение не содержит читаемого текста. Для скана нужен документ с распознанным текстом.");
                    cached = (stamp.Size, stamp.Modified, text);
                    _cache[path] = cached;
                }
                result.Add(cached.Text);
                // Extracted text can be larger than the file, so the limit is checked again over
                // all texts collected so far.
                if (result.Sum(GenerationMaterialLimits.Utf8Bytes)
                    > GenerationMaterialLimits.MaxBytes)
                    throw new InvalidOperationException("Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.");
            }
            return result;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// A missing file gives (0, DateTime.MinValue) instead of throwing.
    /// </summary>
    private static (long Size, DateTime Modified) Stamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : (0, DateTime.MinValue);
    }
}

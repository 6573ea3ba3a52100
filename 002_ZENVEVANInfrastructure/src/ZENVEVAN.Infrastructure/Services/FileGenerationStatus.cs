/*
 * Tracks one file-generation job with a stopwatch and an ordered list of messages, whose last
 * entry is the current stage. Advance ignores updates with a stale sequence number. Finish sets
 * the outcome once, adds any warnings and the final message, and stops the clock. SaveAsync runs a
 * save delegate, checks the file on disk, and records success, interruption or failure through
 * Finish.
 */
using System.Diagnostics;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class FileGenerationStatus
{
    private readonly Stopwatch _clock;
    private readonly List<string> _events;
    /// <summary>
    /// Starts at 0, so the first accepted Advance needs a sequence of 1 or more.
    /// </summary>
    private int _sequence;

    public FileGenerationStatus(string title, string initialStage)
    {
        _clock = Stopwatch.StartNew();
        _events = [initialStage];
        Title = title;
    }

    public string Title { get; }

    public string Stage => _events[^1];

    public IReadOnlyList<string> Events => _events.AsReadOnly();

    public TimeSpan Elapsed => _clock.Elapsed;

    public FileGenerationOutcome Outcome { get; private set; }

    public string? FilePath { get; private set; }

    public string? Measurement { get; private set; }

    public void Advance(int sequence, string stage)
    {
        // After Advance(3, ...), a call with 2 or a repeated 3 is dropped, as is any call once the
        // outcome leaves InProgress.
        if (Outcome is not FileGenerationOutcome.InProgress || sequence <= _sequence)
            return;
        _sequence = sequence;
        _events.Add(stage);
    }

    public void Finish(
        FileGenerationOutcome outcome,
        string message,
        string? filePath = null,
        string? measurement = null,
        IEnumerable<string>? warnings = null)
    {
        // A second Finish is ignored, and InProgress cannot be set as a final outcome.
        if (Outcome is not FileGenerationOutcome.InProgress || outcome is FileGenerationOutcome.InProgress)
            return;
        Outcome = outcome;
        FilePath = filePath;
        Measurement = measurement;
        if (warnings is not null)
            _events.AddRange(warnings);
        // Added after the warnings, so Stage reads as the final message.
        _events.Add(message);
        _clock.Stop();
    }

    public async Task SaveAsync(string path, Func<Task> save)
    {
        try
        {
            await save();
            // A zero-length file counts as a failure; the exception falls to the general catch and
            // yields Failed.
            if (new FileInfo(path).Length == 0)
                throw new InvalidDataException("The saved file is empty.");
            Finish(FileGenerationOutcome.Succeeded, "Файл сохранён.", path);
        }
        catch (OperationCanceledException)
        {
            Finish(FileGenerationOutcome.Interrupted, "Сохранение прервано.");
            // Both catch paths rethrow after recording the outcome, so the caller still sees the
            // original error.
            throw;
        }
        catch
        {
            Finish(FileGenerationOutcome.Failed, "Не удалось сохранить файл.");
            throw;
        }
    }
}

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Terminal or in-progress status of one file-generation operation.
/// </summary>
public enum FileGenerationOutcome
{
    Running,
    Succeeded,
    Warning,
    Failed,
    Interrupted,
    // Имена, под которыми читают статус вызывающие (FileGenerationStatus, GenerationStatusDialog)
    InProgress = Running,
    Completed = Succeeded,
    Cancelled = Interrupted,
    StoppedByUser = Interrupted
}

/*
 * Queued job record holding a type, a JSON payload, a status, attempt counters, lock fields, and
 * scheduling and completion times.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>
/// Фоновая задача (учёт результата долгой генерации, очистка и т.д.).
/// </summary>
public class BackgroundJob
{
    public Guid Id { get; set; }

    public string JobType { get; set; } = string.Empty;

    public string PayloadJson { get; set; } = "{}";

    public BackgroundJobStatus Status { get; set; }

    public int Attempts { get; set; }

    /// <summary>
    /// Defaults to 5 for each new job, while Attempts starts at 0.
    /// </summary>
    public int MaxAttempts { get; set; } = 5;

    public DateTime? NextRunAt { get; set; }

    public DateTime? LockedUntil { get; set; }

    public string? LockedBy { get; set; }

    public string? LastError { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? CompletedAt { get; set; }
}

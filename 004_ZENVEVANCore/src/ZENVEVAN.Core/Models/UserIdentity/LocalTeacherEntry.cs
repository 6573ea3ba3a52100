namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>
/// Локальная запись преподавателя, ожидающая отправки на сервер.
/// </summary>
public class LocalTeacherEntry
{
    /// <summary>
    /// Локальный id записи.
    /// </summary>
    public int LocalId { get; set; }

    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string Faculty { get; set; } = string.Empty;
    public string University { get; set; } = UniversityCatalog.Default;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public LocalUploadStatus UploadStatus { get; set; } = LocalUploadStatus.Pending;

    /// <summary>
    /// ID записи на сервере после успешной отправки.
    /// </summary>
    public long? ServerSuggestionId { get; set; }

    /// <summary>
    /// Последняя ошибка отправки.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Reuses LocalId as the Teacher's Id. Upload status, server id, last error and CreatedAt are
    /// not carried over.
    /// </summary>
    public Teacher ToTeacher() => new()
    {
        Id = LocalId,
        FullName = FullName,
        Position = Position,
        Faculty = Faculty,
        University = University,
    };
}

namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>
/// Локальная запись типа работы, ожидающая отправки на сервер.
/// </summary>
public class LocalWorkTypeEntry
{
    /// <summary>
    /// Локальный id записи (отрицательный).
    /// </summary>
    public long LocalId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Structure { get; set; } = string.Empty;
    public string? ModerationComment { get; set; }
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

    public WorkTypeDefinition ToWorkType() => new()
    {
        Id = LocalId,
        Name = Name,
        Structure = Structure,
    };
}

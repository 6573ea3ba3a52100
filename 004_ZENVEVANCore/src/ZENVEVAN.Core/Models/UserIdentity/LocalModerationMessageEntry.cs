namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>
/// Локальная запись обращения, ожидающая отправки на сервер.
/// </summary>
public class LocalModerationMessageEntry
{
    /// <summary>Локальный ключ записи</summary>
    public long LocalId { get; set; }

    /// <summary>
    /// A new entry defaults to Feedback and to a Pending upload, stamped with UTC now.
    /// </summary>
    public ModerationMessageType Type { get; set; } = ModerationMessageType.Feedback;

    public string Message { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public LocalUploadStatus UploadStatus { get; set; } = LocalUploadStatus.Pending;

    /// <summary>ID записи на сервере после успешной отправки</summary>
    public long? ServerMessageId { get; set; }

    public string? LastError { get; set; }
}

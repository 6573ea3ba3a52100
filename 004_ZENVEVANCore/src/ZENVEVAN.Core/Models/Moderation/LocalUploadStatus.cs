namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>Состояние отправки локальной записи на сервер.</summary>
public enum LocalUploadStatus
{
    PendingUpload = 0,
    Uploaded = 1,
    Failed = 2,
    /// <summary>
    /// Alias of PendingUpload, which is also the default value 0.
    /// </summary>
    Pending = PendingUpload,
}

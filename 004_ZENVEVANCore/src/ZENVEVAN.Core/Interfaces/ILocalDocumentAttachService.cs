using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Documents;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Local document attach. Разбирает файл источника
/// локально — без draft_file_key, без загрузки на сервер — и возвращает
/// локальный идентификатор, превью и короткоживущий local_attachment_id.
/// </summary>
public interface ILocalDocumentAttachService
{
    /// <summary>
    /// Filter string for the file dialog that picks the source to attach.
    /// </summary>
    string OpenFileDialogFilter { get; }

    /// <summary>
    /// The returned local_attachment_id is short-lived, so do not persist it. previewCharacterLimit
    /// bounds the preview length.
    /// </summary>
    Task<LocalDocumentAttachResult> AttachFromPathAsync(
        string filePath,
        int previewCharacterLimit = DocumentAttachConstants.DefaultPreviewCharacterLimit,
        CancellationToken cancellationToken = default);
}

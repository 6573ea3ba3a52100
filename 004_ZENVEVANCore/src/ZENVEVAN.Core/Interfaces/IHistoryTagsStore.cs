using System.Collections.Generic;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Локальные теги записей истории. На текущем этапе хранятся только
/// локально для одного экземпляра приложения; на сервере <c>GenerationHistoryEntry</c>
/// тега не поддерживает — синхронизация отложена до
/// согласования полей с API. <c>/api/history/tags/...</c> в этой схеме нет.
/// </summary>
public interface IHistoryTagsStore
{
    /// <summary>
    /// Keyed by the same int id that IHistoryReadRepository.GetByIdAsync and
    /// IHistoryWriteRepository.DeleteAsync use.
    /// </summary>
    IReadOnlyList<string> GetTags(int historyEntryId);
    void SetTags(int historyEntryId, IReadOnlyList<string> tags);
    IReadOnlyList<string> GetAllKnownTags();
}

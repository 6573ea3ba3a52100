/*
 * Extension helpers that save history-entry tags through IHistoryTagsStore and turn known storage
 * failures into Russian user messages instead of exceptions. TryUpdateTags calls TrySetTags and
 * updates the in-memory item only after the save succeeds.
 */
namespace ZENVEVAN.Core.Interfaces;

public static class HistoryTagEdits
{
    public static bool TryUpdateTags(
        this IHistoryTagsStore store,
        Models.GenerationHistoryListItem item,
        List<string> tags,
        IUserNotificationService notifications)
    {
        var error = store.TrySetTags(item.Entry.Id, tags);
        // On failure the item keeps its old tags, so the list still matches the store.
        if (error is not null) { notifications.ShowError(error); return false; }
        item.Tags = tags;
        return true;
    }

    public static string? TrySetTags(this IHistoryTagsStore store, int historyEntryId, IReadOnlyList<string> tags)
    {
        // Returns null on success, and each of the caught exception kinds maps to its own message.
        // Any other exception propagates to the caller.
        try { store.SetTags(historyEntryId, tags); return null; }
        catch (InvalidDataException)
        { return "Файл локальных меток повреждён. Исходный файл сохранён. Восстановите его из копии и повторите изменение."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "Не удалось сохранить локальные метки. Проверьте доступ к файлу и свободное место."; }
        catch (InvalidOperationException)
        { return "Не удалось изменить метки текущего аккаунта. Проверьте, выполнен ли вход."; }
    }
}

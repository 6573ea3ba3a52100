using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Видимость ответов куратора пользователю в пользовательской части.
///
/// Источник правды — серверная поверхность "моих обращений"
/// (<c>/api/moderation/requests/my</c>): ответы (`reply_text`) на обращения
/// текущего пользователя с момента последнего просмотра. Локальное состояние
/// "просмотрено" (<see cref="MarkAllAsSeenAsync"/>) накладывается поверх.
/// </summary>
public interface IModerationReplyNotificationTracker
{
    /// <summary>Число ответов, ещё не просмотренных локально.</summary>
    int UnreadCount { get; }

    /// <summary>Возникает, когда число непросмотренных ответов изменилось.</summary>
    event EventHandler? UnreadCountChanged;

    /// <summary>
    /// Запросить обновление состояния; повторные вызовы в короткий интервал
    /// схлопываются (не чаще раза в несколько секунд на пользователя).
    /// Сбои сети молча игнорируются — счётчик остаётся последним известным.
    /// </summary>
    void RequestRefresh();

    /// <summary>Пометить все текущие ответы как просмотренные локально (без изменения сервера).</summary>
    Task MarkAllAsSeenAsync(CancellationToken cancellationToken = default);
}

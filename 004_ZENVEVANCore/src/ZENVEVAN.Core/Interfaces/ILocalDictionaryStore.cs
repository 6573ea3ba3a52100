using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Локальное хранилище записей "до синхронизации" для Moderation Workflow:
/// преподаватели и виды работ, добавленные
/// пользователем через модерацию до появления записи на сервере.
/// </summary>
public interface ILocalDictionaryStore
{
    /// <summary>
    /// Returns all local teacher entries. GetPendingTeacherUploadsAsync narrows this to the ones
    /// without a ServerId.
    /// </summary>
    Task<IReadOnlyList<LocalTeacherEntry>> GetLocalTeachersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalWorkTypeEntry>> GetLocalWorkTypesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A new entry's local id comes from AllocateTeacherLocalIdAsync as max + 1 over the stored
    /// ids. For example, stored ids 3 and 7 give 8.
    /// </summary>
    Task<LocalTeacherEntry> AddLocalTeacherAsync(LocalTeacherEntry entry, CancellationToken cancellationToken = default);
    /// <summary>
    /// Work types use long local ids and teachers use int. Do not pass one kind of id where the
    /// other is expected.
    /// </summary>
    Task<LocalWorkTypeEntry> AddLocalWorkTypeAsync(LocalWorkTypeEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// An entry stays a pending upload as long as its ServerId is unset. Updating it with a
    /// ServerId takes it off that list.
    /// </summary>
    Task UpdateLocalTeacherAsync(LocalTeacherEntry entry, CancellationToken cancellationToken = default);
    Task UpdateLocalWorkTypeAsync(LocalWorkTypeEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет локальную запись преподавателя по локальному id. Вызывается
    /// после успешной синхронизации записи (приоритет серверной записи).
    /// </summary>
    Task RemoveLocalTeacherAsync(int localId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет локальную запись вида работы по локальному id. Вызывается
    /// после успешной синхронизации записи (приоритет серверной записи).
    /// </summary>
    Task RemoveLocalWorkTypeAsync(long localId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Все записи преподавателей/видов работ, не подтверждённые сервером
    /// (ServerId не задан) — кандидаты на отправку через
    /// POST /api/moderation/upload.
    /// </summary>
    Task<IReadOnlyList<LocalTeacherEntry>> GetPendingTeacherUploadsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Same rule as for teachers: work-type entries with no ServerId.
    /// </summary>
    Task<IReadOnlyList<LocalWorkTypeEntry>> GetPendingWorkTypeUploadsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Выдаёт следующий уникальный локальный id для новой записи преподавателя
    /// (считывает текущие id из хранилища, берёт max + 1). Используется как id
    /// для <see cref="TeacherSuggestion"/>, отправляемого в upload.
    /// </summary>
    Task<int> AllocateTeacherLocalIdAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Выдаёт следующий уникальный локальный id для новой записи вида работы
    /// (считывает текущие id из хранилища, берёт max + 1). Используется как id
    /// для <see cref="WorkTypeSuggestion"/>, отправляемого в upload.
    /// </summary>
    Task<long> AllocateWorkTypeLocalIdAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// ProfilePage — кнопка "Написать куратору":
    /// локальное обращение к куратору полного
    /// рекомендательного справочника, отдельное от справочника записей
    /// преподавателей/видов работ. Кандидат на отправку через
    /// POST /api/moderation/messages — <see cref="GetPendingMessageUploadsAsync"/>.
    /// </summary>
    Task<LocalModerationMessageEntry> AddLocalMessageAsync(LocalModerationMessageEntry entry, CancellationToken cancellationToken = default);
    /// <summary>
    /// Messages waiting for POST /api/moderation/messages, kept apart from teacher and work-type
    /// uploads.
    /// </summary>
    Task<IReadOnlyList<LocalModerationMessageEntry>> GetPendingMessageUploadsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike teachers and work types, messages have no remove method here.
    /// </summary>
    Task UpdateLocalMessageAsync(LocalModerationMessageEntry entry, CancellationToken cancellationToken = default);
}

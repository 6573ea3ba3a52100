using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Версионированное юридическое согласие (Legal-derived compliance update).
///
/// Состояние согласия — версия оферты и версия политики ПД, принятые текущим
/// Windows-пользователем. При изменении любой из версий относительно принятой
/// согласие сбрасывается: онлайн-функции блокируются с явным сообщением,
/// пока пользователь снова не примет актуальные документы.
/// </summary>
public interface ILegalConsentService
{
    /// <summary>
    /// Обновляет версии оферты/политики из конфигурации сервера
    /// (`Server.PublicOffer.VERSION`, `Server.PrivacyPolicy.VERSION`). При
    /// изменении любой из версий ранее принятое согласие сбрасывается.
    /// Вызывается при загрузке конфигурации.
    /// </summary>
    Task RefreshDocumentVersionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет, приняты ли актуальные версии текстов текущим Windows-пользователем.
    /// </summary>
    Task<bool> IsCurrentConsentAcceptedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Фиксирует согласие на текущие версии текстов: локально и, если есть
    /// залогиненный пользователь, на сервере.
    /// </summary>
    Task RecordConsentAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Подтягивает флаг "сервер уже фиксировал принятие текущих версий документов"
    /// из профиля залогиненного пользователя.
    /// </summary>
    Task SyncFromServerAsync(CancellationToken cancellationToken = default);
}

using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Интерфейс сервиса аутентификации пользователей
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Получает текущий токен доступа, при необходимости обновляет его через refresh-токен.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Вход по email и паролю.
    /// </summary>
    Task<bool> LoginAsync(string email, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Регистрация с email и паролем.
    /// </summary>
    Task<RegistrationResult> RegisterAsync(string email, string password, string? fullName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Вход через Яндекс: открытие браузера, сервер получает access_token и возвращает токены.
    /// </summary>
    Task<bool> LoginWithYandexAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет, что токен действителен, запросом профиля (ValidateToken).
    /// </summary>
    Task<bool> ValidateCurrentUserAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// При запуске приложения: если есть сохранённый refresh-токен, запрашивает новый access и обновляет сессию.
    /// </summary>
    Task<bool> TryRestorePersistedSessionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Выход: отзыв refresh-токена на сервере и очистка локального состояния.
    /// </summary>
    Task LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Признак наличия валидной сессии (текущий пользователь есть в локальном контексте).
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Идентификатор текущего пользователя.
    /// </summary>
    string? UserId { get; }

    /// <summary>
    /// Email текущего пользователя.
    /// </summary>
    string? UserEmail { get; }
}

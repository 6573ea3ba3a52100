using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Контракт сервиса сохранения и загрузки настроек приложения.
/// </summary>
public interface ISettingsPersistence
{
    #region Методы сохранения/загрузки

    /// <summary>
    /// Загружает настройки из конфигурационного файла.
    /// </summary>
    Task LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохраняет текущие настройки в конфигурационный файл.
    /// </summary>
    Task SaveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает значение настройки по ключу.
    /// </summary>
    T Get<T>(string key, T defaultValue = default!);

    /// <summary>
    /// Устанавливает значение настройки по ключу.
    /// </summary>
    void Set<T>(string key, T value);

    /// <summary>
    /// Удаляет настройку по ключу.
    /// </summary>
    void Remove(string key);
    #endregion

    #region Методы для работы с конкретными настройками

    /// <summary>
    /// Сохраняет настройки приложения.
    /// </summary>
    Task SaveSettings(ApplicationSettings settings);

    /// <summary>
    /// Загружает настройки приложения.
    /// </summary>
    Task<ApplicationSettings> LoadSettings();

    /// <summary>
    /// Сбрасывает все настройки к значениям по умолчанию.
    /// </summary>
    Task ResetToDefaults();
    #endregion

    #region Методы экспорта / импорта настроек

    /// <summary>
    /// Экспортирует настройки в файл.
    /// </summary>
    Task ExportSettings(string filePath);

    /// <summary>
    /// Импортирует настройки из файла.
    /// </summary>
    Task ImportSettings(string filePath);
    #endregion
}

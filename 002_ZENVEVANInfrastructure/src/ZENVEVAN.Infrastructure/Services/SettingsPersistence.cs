/*
 * Keeps application settings as an in-memory dictionary from string keys to objects, mirrored to
 * settings.json under local application data. LoadAsync replaces the dictionary from disk and
 * SaveAsync writes it back. Get, Set and Remove touch memory only, so a change persists only after
 * a save. The typed SaveSettings and LoadSettings map ApplicationSettings onto fixed keys, and
 * export, import and reset all go through the same dictionary.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Сохранение настроек системы
/// Использует JSON файл для сохранения настроек в локальном хранилище
/// </summary>
public class SettingsPersistence : ISettingsPersistence
{
    private readonly ILogger<SettingsPersistence> _logger;
    private readonly IErrorHandler _errorHandler;
    private readonly string _settingsPath;
    /// <summary>
    /// Values loaded from JSON are JsonElement instances, while values stored by Set keep their
    /// runtime type. Get handles both kinds.
    /// </summary>
    private Dictionary<string, object> _settings = new();

    public SettingsPersistence(
        ILogger<SettingsPersistence> logger,
        IErrorHandler errorHandler)
    {
        _logger = logger;
        _errorHandler = errorHandler;
        
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENVEVAN");
        Directory.CreateDirectory(appDataPath);
        _settingsPath = Path.Combine(appDataPath, "settings.json");
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is not an error: settings start empty and every Get returns its default.
        if (!File.Exists(_settingsPath))
        {
            _settings = new Dictionary<string, object>();
            _logger.LogDebug("Файл настроек не найден, создан пустой словарь");
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_settingsPath, cancellationToken);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            _settings = loaded ?? new Dictionary<string, object>();
            _logger.LogDebug("Загружено {Count} настроек", _settings.Count);
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON is reported to the error handler and discarded.
            // Settings are left empty instead of an exception being thrown.
            _errorHandler.Handle(ex, "загрузка настроек");
            _settings = new Dictionary<string, object>();
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Serialization works on whatever runtime types Set stored. Serialization and write
            // failures are reported to the error handler and swallowed, so the caller gets no
            // exception.
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(_settingsPath, json, cancellationToken);
            _logger.LogDebug("Сохранено {Count} настроек", _settings.Count);
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "сохранение настроек");
        }
    }

    /// <summary>
    /// Returns defaultValue when the key is absent or the stored value cannot be converted to T.
    /// Conversion errors are logged, not thrown.
    /// </summary>
    public T? Get<T>(string key, T? defaultValue = default)
    {
        if (!_settings.TryGetValue(key, out var value))
            return defaultValue;

        try
        {
            // Если значение не JsonElement, используем Convert
            if (value is not JsonElement)
            {
                // Values reaching this branch were stored by Set. ChangeType targets the
                // underlying type of a nullable T, so a stored int 5 read as int? converts to int
                // and boxes back. A value of a different type that does not implement IConvertible
                // throws here and yields the default.
                return (T?)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }
            
            // Если это JsonElement, десериализуем
            var jsonElement = (JsonElement)value;
            // After a load, every value is a JsonElement, so it is deserialized into T. For
            // example, a stored true read with Get<bool> gives true, while a JSON string read as
            // int throws and the default is returned.
            return JsonSerializer.Deserialize<T>(jsonElement);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось преобразовать значение настройки {Key} к типу {Type}", key, typeof(T).Name);
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        // Overwrites any existing value under the key. Nothing reaches disk until SaveAsync runs.
        _settings[key] = value!;
        _logger.LogDebug("Настройка {Key} установлена", key);
    }

    public void Remove(string key)
    {
        if (_settings.Remove(key))
        {
            _logger.LogDebug("Настройка {Key} удалена", key);
        }
    }

    /// <summary>
    /// Сохранить настройки приложения
    /// </summary>
    public async Task SaveSettings(Core.Models.ApplicationSettings settings)
    {
        try
        {
            Set("AutoSaveSettings", settings.AutoSaveSettings);
            Set("ShowNotifications", settings.ShowNotifications);
            Set("Language", settings.Language);
            Set("UiTheme", settings.UiTheme);
            Set("AutoSaveInterval", settings.AutoSaveInterval);
            // A null consent removes the key, so the file holds no LegalConsent entry and
            // LoadSettings later yields null for it.
            if (settings.LegalConsent is null) Remove("LegalConsent"); else Set("LegalConsent", settings.LegalConsent);
            
            // IO errors inside SaveAsync are handled there and do not reach this catch. Only
            // failures in the Set or Remove steps are reported and rethrown.
            await SaveAsync();
            _logger.LogInformation("Настройки приложения сохранены");
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "сохранение настроек приложения");
            throw;
        }
    }

    /// <summary>
    /// Загрузить настройки приложения
    /// </summary>
    public async Task<Core.Models.ApplicationSettings> LoadSettings()
    {
        try
        {
            // Reloads from disk first, so any unsaved in-memory changes are discarded before the
            // values are read.
            await LoadAsync();
            
            // Each property falls back to a default when its key is missing or unconvertible:
            // true, true, ru-RU, Light and 5. UiTheme also tries an older Theme key before
            // settling on Light.
            return new Core.Models.ApplicationSettings
            {
                AutoSaveSettings = Get<bool>("AutoSaveSettings", defaultValue: true),
                ShowNotifications = Get<bool>("ShowNotifications", defaultValue: true),
                Language = Get<string>("Language", defaultValue: null) ?? "ru-RU",
                UiTheme = Get<string>("UiTheme", defaultValue: null) ?? Get<string>("Theme", defaultValue: null) ?? "Light",
                AutoSaveInterval = Get<int>("AutoSaveInterval", defaultValue: 5),
                LegalConsent = Get<Core.Models.LegalConsentState>("LegalConsent")
            };
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "загрузка настроек приложения");
            return new Core.Models.ApplicationSettings();
        }
    }

    /// <summary>
    /// Сбросить настройки к значениям по умолчанию
    /// </summary>
    public async Task ResetToDefaults()
    {
        try
        {
            // Clearing and then saving writes an empty object, so the next LoadSettings gives
            // every property its default.
            _settings.Clear();
            await SaveAsync();
            _logger.LogInformation("Настройки сброшены к значениям по умолчанию");
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "сброс настроек");
            throw;
        }
    }

    /// <summary>
    /// Экспорт всех настроек приложения в файл
    /// </summary>
    public async Task ExportSettings(string filePath)
    {
        try
        {
            // The export reflects the file on disk, which is reloaded first. Unsaved in-memory
            // changes are dropped, not exported.
            await LoadAsync();
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(filePath, json);
            _logger.LogInformation("Настройки экспортированы в {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "экспорт настроек");
            throw;
        }
    }

    /// <summary>
    /// Импорт настроек из файла
    /// </summary>
    public async Task ImportSettings(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Файл настроек не найден: {filePath}");
            }

            var json = await File.ReadAllTextAsync(filePath);
            // The imported dictionary wholly replaces the current settings, with no merging and no
            // key checks. A JSON null fails with InvalidOperationException before anything
            // changes.
            var imported = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            
            if (imported == null)
            {
                throw new InvalidOperationException("Не удалось десериализовать настройки из файла");
            }

            _settings = imported;
            await SaveAsync();
            _logger.LogInformation("Настройки импортированы из {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "импорт настроек");
            throw;
        }
    }
}

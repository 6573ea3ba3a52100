/*
 * User-level settings whose new instance has autosave and notifications on, Russian language, the
 * Light theme and an autosave interval of 5; LegalConsent stays null until set.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Пользовательские настройки приложения (settings.json).</summary>
public class ApplicationSettings
{
    public bool AutoSaveSettings { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public string Language { get; set; } = "ru";
    public string UiTheme { get; set; } = "Light";
    public int AutoSaveInterval { get; set; } = 5;
    public LegalConsentState? LegalConsent { get; set; }
}

/*
 * Builds a settings screen in code with a theme picker, a sidebar-collapse switch and an
 * update-check button, laid out in two columns of cards. Each control reads its starting value
 * from the settings store and reports the outcome of its action through one shared notice bar.
 * Theme changes go to the theme service. The sidebar choice is written to settings and saved.
 * Update checks go to the update service, whose status text is then shown.
 */
using ZenveVan.WinUI.Platform;
using ZENVEVAN.Core.Interfaces;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

public sealed class SettingsPage : UserControl
{
    public SettingsPage(NativeThemeService theme, ISettingsPersistence settings, IAutoUpdateService updates)
    {
        var notice = new InfoBar { IsOpen = false, IsClosable = true };
        var themeModes = new[] { new NamedValue("Light", "Светлая"), new NamedValue("Dark", "Тёмная"), new NamedValue("System", "Системная"), new NamedValue("Auto", "По времени") };
        var select = new ComboBox { Header = "Тема приложения", ItemsSource = themeModes, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Looks up the newer key first, then the older one, and falls back to light mode when
        // neither holds a value.
        var savedTheme = settings.Get<string?>("WinUIThemeMode", null) ?? settings.Get<string?>("UiThemeMode", null) ?? "Light";
        // A saved value that matches none of the four options selects the first one. Setting the
        // selection before the handler is attached keeps the initial load from calling the theme
        // service.
        select.SelectedItem = themeModes.FirstOrDefault(m => (string)m.Value == savedTheme) ?? themeModes[0];
        select.SelectionChanged += async (_, _) =>
        {
            if (select.SelectedItem is not NamedValue selected) return;
            // If this fails, the notice is shown, but the combo box stays on the newly picked
            // item.
            try { await theme.SetModeAsync((string)selected.Value); }
            catch (Exception)
            {
                notice.Message = "Не удалось сохранить оформление.";
                notice.IsOpen = true;
            }
        };
        // Only a stored true turns the switch on; a missing key or false leaves it off.
        var compact = new ToggleSwitch { Header = "Сворачивать боковое меню при запуске", IsOn = settings.Get<bool?>("Shell.SidebarCollapsed") == true };
        compact.Toggled += async (_, _) =>
        {
            try
            {
                settings.Set("Shell.SidebarCollapsed", compact.IsOn);
                await settings.SaveAsync();
                notice.Message = "Настройка бокового меню сохранена для следующего запуска.";
                notice.IsOpen = true;
            }
            catch (Exception)
            {
                notice.Message = "Не удалось сохранить настройку меню.";
                notice.IsOpen = true;
            }
        };

        var update = new Button { Content = "Проверить обновления" };
        update.Click += async (_, _) =>
        {
            // Disabling the button stops overlapping checks; the finally block re-enables it
            // whether the check succeeds or throws.
            update.IsEnabled = false;
            try
            {
                await updates.CheckAndApplyUpdatesAsync();
                notice.Message = updates.StatusMessage; // «не установлено», «последняя версия», «перезапустите»
                notice.IsOpen = true;
            }
            catch (Exception)
            {
                notice.Message = "Не удалось проверить обновления. Повторите позже.";
                notice.IsOpen = true;
            }
            finally { update.IsEnabled = true; }
        };

        var appearance = FluentControls.Card("Оформление", select, ZalsaliaDesign.Text("Тема применяется сразу, включая открытые страницы.", 14, secondary: true));
        var navigation = FluentControls.Card("Навигация", compact);
        var left = FluentControls.Stack(appearance, navigation);
        var right = FluentControls.Stack(
            FluentControls.Card("Предпросмотр оформления", ZalsaliaDesign.Text("Пример заголовка", 27, heading: true), ZalsaliaDesign.Text("Карточки, поля и текст используют общую палитру Zalsalia.", 16, secondary: true), new TextBox { PlaceholderText = "Пример поля ввода", IsReadOnly = true }, new Button { Content = "Пример кнопки", IsEnabled = false }),
            FluentControls.Card("Версия приложения", ZalsaliaDesign.Text(typeof(App).Assembly.GetName().Version?.ToString(3) ?? "", 16), update));
        // The single notice sits above both columns, so each handler's message replaces whatever
        // was shown before.
        Content = ZalsaliaDesign.Canvas(
            ZalsaliaDesign.Heading("Настройки", "Настройте оформление и навигацию Zalsalia. Профиль и безопасность доступны в разделе «Аккаунт»."),
            notice,
            ZalsaliaDesign.Columns(left, right));
    }
}

/*
 * Builds the account screen over an AccountViewModel, with cards for the profile, for security
 * (password change and session list) and for data export or deletion, plus an optional ballot
 * balance and theme picker. The three password boxes are wrapped and handed to the view model, so
 * its commands read the passwords from them. The revoke button's enabled state is recomputed on
 * every selection change and on every CanExecuteChanged from the command. When the view model
 * raises LogoutRequested, the supplied endSession callback runs. Dispose detaches the handlers
 * that were attached to the view model, clears the password boxes and drops the data contexts.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Views;

public sealed class AccountPage : UserControl, IDisposable
{
    private readonly ZenveVan.Desktop.ViewModels.AccountViewModel _vm;
    private readonly PasswordBox _current = new() { Header = "Текущий пароль" };
    private readonly PasswordBox _changed = new() { Header = "Новый пароль" };
    private readonly PasswordBox _deleted = new() { Header = "Пароль для запроса удаления" };
    /// <summary>
    /// These handlers are kept in fields so Dispose can unsubscribe the same delegate instances.
    /// Removing a freshly written lambda would not match, and the handlers would stay attached.
    /// </summary>
    private readonly EventHandler _logout, _revokeChanged;
    private readonly SubscriptionPage _subscription;

    public AccountPage(ZenveVan.Desktop.ViewModels.AccountViewModel account, Func<Task> endSession, ZenveVan.WinUI.Platform.NativeThemeService? theme = null, ZenveVan.Desktop.ViewModels.BallotViewModel? ballots = null)
    {
        _vm = account;
        DataContext = account;
        account.BindPasswordBoxes(new ZenveVan.WinUI.Platform.SecretInput(_current), new ZenveVan.WinUI.Platform.SecretInput(_changed), new ZenveVan.WinUI.Platform.SecretInput(_deleted));
        var sessions = FluentControls.List("Sessions", null, "DisplayDeviceName");
        var revoke = new Button { Content = "Завершить выбранную сессию" };
        // The check runs against the selected item, which is null when nothing is selected. The
        // command alone decides whether that item can be revoked.
        void RefreshRevoke() => revoke.IsEnabled = account.RevokeSessionCommand.CanExecute(sessions.SelectedItem);
        sessions.SelectionChanged += (_, _) => RefreshRevoke();
        // The click checks CanExecute again instead of trusting the button's state, because the
        // selection or the command may have changed since the last refresh.
        revoke.Click += (_, _) => { if (account.RevokeSessionCommand.CanExecute(sessions.SelectedItem)) account.RevokeSessionCommand.Execute(sessions.SelectedItem); };
        _revokeChanged = (_, _) => RefreshRevoke();
        account.RevokeSessionCommand.CanExecuteChanged += _revokeChanged;
        // This sets the initial enabled state before any selection or CanExecuteChanged event has
        // fired.
        RefreshRevoke();
        // As an async EventHandler this runs as async void, so an exception from endSession is not
        // returned to the code that raised LogoutRequested.
        _logout = async (_, _) => await endSession();
        account.LogoutRequested += _logout;
        _subscription = new SubscriptionPage(account.Subscription);
        var preferences = FluentControls.Stack();
        // The appearance card is built only when a theme service is passed in, so preferences
        // stays an empty stack otherwise.
        if (theme is not null)
        {
            var select = new ComboBox { Header = "Тема приложения", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { new NamedValue("Light", "Светлая"), new NamedValue("Dark", "Тёмная"), new NamedValue("System", "Системная"), new NamedValue("Auto", "По времени") }, DisplayMemberPath = "Name" };
            // The cast holds because all four items carry string values. No item is preselected,
            // so SetModeAsync is not called until a choice is made.
            select.SelectionChanged += async (_, _) => { if (select.SelectedItem is NamedValue value) await theme.SetModeAsync((string)value.Value); };
            preferences.Children.Add(FluentControls.Card("Внешний вид", ZalsaliaDesign.Text(theme.Label, 16, true, false), select));
        }
        var left = FluentControls.Stack();
        // The balance widget gets the ballot view model as its own DataContext, because the page's
        // DataContext is the account view model.
        if (ballots is not null)
        {
            var balance = BalanceDisplay.Create("BallotBalance", () => { if (ballots.BuyBallotsCommand.CanExecute(null)) ballots.BuyBallotsCommand.Execute(null); });
            balance.DataContext = ballots;
            left.Children.Add(balance);
        }
        Content = ZalsaliaDesign.Canvas(ZalsaliaDesign.Heading("Аккаунт", "Управляйте профилем, безопасностью и своими данными."), ZalsaliaDesign.Columns(FluentControls.Stack(FluentControls.Card("Профиль", FluentControls.Read("FullName", 27), FluentControls.Read("UserEmail", 15), FluentControls.Read("EmailStatusText", 15), FluentControls.Action("Обновить профиль", "RefreshCommand"), FluentControls.Action("Отправить письмо подтверждения", "ResendVerificationCommand")), FluentControls.Card("Безопасность", _current, _changed, FluentControls.Action("Изменить пароль", "ChangePasswordCommand"), FluentControls.Read("SessionsSummary"), sessions, revoke, FluentControls.Action("Завершить все сессии", "LogoutEverywhereCommand")), FluentControls.Card("Ваши данные", FluentControls.Action("Экспортировать данные", "ExportCommand"), _deleted, FluentControls.Action("Запросить удаление аккаунта", "DeleteRequestCommand"), FluentControls.Read("StatusMessage"))), FluentControls.Stack(left, _subscription, preferences), 1050, 1.4));
    }

    public void Dispose()
    {
        _vm.LogoutRequested -= _logout;
        _vm.RevokeSessionCommand.CanExecuteChanged -= _revokeChanged;
        // The typed passwords are cleared so no secret text is left in the controls after the page
        // is dropped.
        _current.Password = _changed.Password = _deleted.Password = string.Empty;
        _subscription.DataContext = null;
        DataContext = null;
    }
}

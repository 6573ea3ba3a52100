/*
 * Builds the sign-in screen: side-by-side login and registration cards, plus recovery, email
 * verification and captcha cards, all driven by an AuthViewModel. Both forms share one Email and
 * Password on the view model. Typing in or focusing a form makes it the selected tab and copies
 * that form's fields into the view model, and view-model changes are written back into the
 * matching boxes. The _sync flag stops these two directions from feeding each other. ApplyState
 * derives which cards are shown and whether inputs are enabled from SelectedTab, RequiresCaptcha
 * and IsLoading.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using ZenveVan.Desktop.ViewModels;
using ZenveVan.WinUI.Platform;

using System.ComponentModel;
using Windows.System;

namespace ZenveVan.WinUI.Views;

public sealed class AuthenticationPage : UserControl, IDisposable
{
    private readonly AuthViewModel _vm;
    private readonly TextBox _loginEmail;
    private readonly TextBox _registerEmail;
    private readonly TextBox _name;
    private readonly PasswordBox _password;
    private readonly PasswordBox _registerPassword;
    private readonly FrameworkElement _forms;
    private readonly FrameworkElement _recovery;
    private readonly FrameworkElement _verify;
    private readonly FrameworkElement _captcha;
    /// <summary>
    /// Set while values are being copied in either direction; Update, Switch and Changed check it,
    /// so a box changed by code is not copied back into the view model, and a view-model change
    /// made by Switch is not pushed back into the boxes.
    /// </summary>
    private bool _sync;

    public AuthenticationPage(AuthViewModel vm)
    {
        _loginEmail = new TextBox { Header = "Электронная почта", PlaceholderText = "example@yandex.ru" };
        _registerEmail = new TextBox { Header = "Электронная почта", PlaceholderText = "example@yandex.ru" };
        _name = new TextBox { Header = "Имя и фамилия", PlaceholderText = "Как к вам обращаться" };
        _password = new PasswordBox { Header = "Пароль", PasswordRevealMode = PasswordRevealMode.Peek };
        _registerPassword = new PasswordBox { Header = "Пароль", PlaceholderText = "Не менее 6 символов, цифра и строчная буква", PasswordRevealMode = PasswordRevealMode.Peek };
        _vm = vm;
        DataContext = vm;
        // The login boxes are seeded from the view model before the change handlers below are
        // attached.
        _loginEmail.Text = vm.Email;
        _password.Password = vm.Password;
        // Mode 0 is the login form and mode 1 is the registration form; typing in a form selects
        // it and copies its fields into the view model.
        _loginEmail.TextChanged += (_, _) => Update(0);
        _password.PasswordChanged += (_, _) => Update(0);
        _name.TextChanged += (_, _) => Update(1);
        _registerEmail.TextChanged += (_, _) => Update(1);
        _registerPassword.PasswordChanged += (_, _) => Update(1);
        // Focus also switches modes, so the view model always holds the values of the form the
        // user is working in.
        foreach (var control in new Control[] { _loginEmail, _password })
            control.GotFocus += (_, _) => Switch(0);
        foreach (var control in new Control[] { _name, _registerEmail, _registerPassword })
            control.GotFocus += (_, _) => Switch(1);

        var login = Submit("Войти", 0, () => vm.LoginCommand.Execute(null));
        var register = Submit("Создать аккаунт", 1, () => vm.RegisterCommand.Execute(null));
        // Switches to the login tab first, then runs the command only if CanExecute allows it.
        var yandex = ZalsaliaDesign.Link("🔴  Войти через Яндекс", () =>
        {
            Switch(0);
            if (vm.YandexLoginCommand.CanExecute(null)) vm.YandexLoginCommand.Execute(null);
        });
        yandex.HorizontalAlignment = HorizontalAlignment.Stretch;
        var badge = new Border { Width = 28, Height = 28, Background = ZalsaliaDesign.Brush("#FC3F1D"), CornerRadius = new(14), Child = new TextBlock { Text = "Я", FontSize = 20, Foreground = ZalsaliaDesign.Brush("#FFFFFF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // The link's text content is replaced by a badge-and-label row, so the accessible name is
        // set explicitly below.
        yandex.Content = ZalsaliaDesign.Row(badge, ZalsaliaDesign.Text("Войти через Яндекс", 17, semibold: true));
        AutomationProperties.SetName(yandex, "Войти через Яндекс");

        _password.Resources["TextControlBorderBrushFocused"] = FluentControls.Brand;
        _registerPassword.Resources["TextControlBorderBrushFocused"] = FluentControls.Brand;
        _loginEmail.Resources["TextControlBorderBrushFocused"] = FluentControls.Brand;
        _registerEmail.Resources["TextControlBorderBrushFocused"] = FluentControls.Brand;

        // Mode 2 only changes SelectedTab; no form fields are copied. Because it is not below 2,
        // ApplyState hides both form cards.
        var reset = ZalsaliaDesign.Link("Сбросить пароль", () => Switch(2));
        reset.HorizontalAlignment = HorizontalAlignment.Center;
        var loginFields = FluentControls.Stack(
            ZalsaliaDesign.Intro("Вход", "Войдите в свой аккаунт, чтобы продолжить работу в Zalsalia", "\uE77B"),
            _loginEmail,
            _password,
            FluentControls.Check("Запомнить вход", nameof(vm.RememberMe)),
            login,
            ZalsaliaDesign.Text("или", 14, true),
            yandex,
            reset);
        loginFields.Spacing = 18;
        var registerFields = FluentControls.Stack(
            ZalsaliaDesign.Intro("Регистрация", "Создайте аккаунт и получите доступ ко всем возможностям Zalsalia", "\uE710"),
            _name,
            _registerEmail,
            _registerPassword,
            register);
        registerFields.Spacing = 20;

        var loginCard = FluentControls.Card(string.Empty, loginFields);
        var registerCard = FluentControls.Card(string.Empty, registerFields);
        // The assignment gives both cards the same padding of 30.
        loginCard.Padding = registerCard.Padding = new(30);

        _forms = ZalsaliaDesign.Columns(loginCard, registerCard, 820, 1, 1);
        _recovery = FluentControls.Card("Восстановление доступа", ZalsaliaDesign.Text("Отправим письмо со ссылкой на указанный адрес.", 17, true), FluentControls.Input("Электронная почта", nameof(vm.Email)), FluentControls.Action("Отправить письмо для восстановления", nameof(vm.ForgotPasswordCommand), true), ZalsaliaDesign.Link("Вернуться ко входу", () => Switch(0)));
        _verify = FluentControls.Card("Подтвердите почту", FluentControls.Read(nameof(vm.MaskedEmail), 18), FluentControls.Input("Код из письма", nameof(vm.VerificationCode)), FluentControls.Read(nameof(vm.VerificationCodeError), 15), FluentControls.Action("Подтвердить почту", nameof(vm.VerifyEmailCommand), true), FluentControls.Action("Отправить код повторно", nameof(vm.ResendVerificationCommand)), FluentControls.Read(nameof(vm.ResendCountdownText), 15), ZalsaliaDesign.Link("Вернуться ко входу", () => Switch(0)));
        _captcha = FluentControls.Card("Проверка безопасности", FluentControls.Read(nameof(vm.CaptchaQuestion), 15), FluentControls.Input("Ответ на проверочный вопрос", nameof(vm.CaptchaInput)));
        var status = FluentControls.Stack(
            FluentControls.Activity(nameof(vm.IsLoading)),
            FluentControls.Read(nameof(vm.EmailError), 15),
            FluentControls.Read(nameof(vm.PasswordError), 15),
            FluentControls.Read(nameof(vm.FullNameError), 15),
            FluentControls.Read(nameof(vm.GeneralError), 15),
            FluentControls.Read(nameof(vm.DomainWarningText), 15));

        var canvas = ZalsaliaDesign.Canvas(ZalsaliaDesign.Heading(
                "Добро пожаловать в Zalsalia ✨",
                "Учитесь эффективнее с ИИ. Создавайте учебные работы, получайте ответы на сложные вопросы и работайте со своими материалами."),
            _forms,
            _recovery,
            _verify,
            _captcha,
            status);
        ((StackPanel)canvas.Content).MaxWidth = 1240;
        // Clears the canvas background to transparent once at start and again on every theme
        // change, so the artwork behind it stays visible.
        void ClearCanvasBackground(FrameworkElement sender, object args)
        {
            canvas.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
        canvas.ActualThemeChanged += ClearCanvasBackground;
        ClearCanvasBackground(canvas, new());
        var artwork = ZalsaliaDesign.ThemedImage("Authentication", stretch: Stretch.UniformToFill);
        // The artwork sits under the canvas in the same Grid cell; turning off hit testing lets
        // every click reach the controls above it.
        artwork.IsHitTestVisible = false;
        var root = new Grid();
        root.Children.Add(artwork);
        root.Children.Add(canvas);
        Content = root;
        // Escape always runs CloseCommand. Enter is ignored while loading; otherwise it picks one
        // command in the order verify, register, forgot password, login, and marks the key handled
        // only if that command could execute.
        KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape) { vm.CloseCommand.Execute(null); e.Handled = true; }
            else if (e.Key == VirtualKey.Enter && !vm.IsLoading)
            {
                var command = vm.IsVerifyEmailTab ? vm.VerifyEmailCommand : vm.IsRegisterTab ? vm.RegisterCommand : vm.IsForgotPasswordTab ? vm.ForgotPasswordCommand : vm.LoginCommand;
                if (command.CanExecute(null)) { command.Execute(null); e.Handled = true; }
            }
        };
        // View-model changes flow back into the boxes and visibility through Changed; Dispose
        // removes this subscription.
        vm.PropertyChanged += Changed;
        ApplyState();
    }
    /// <summary>
    /// Builds a primary submit button. Clicks are ignored while loading, and Switch runs before the
    /// action so the view model holds this form's fields when the command executes.
    /// </summary>
    private Button Submit(string text, int mode, Action action)
    {
        var button = ZalsaliaDesign.Link(text, () => { if (!_vm.IsLoading) { Switch(mode); action(); } });
        ZalsaliaDesign.Primary(button);
        return button;
    }
    /// <summary>
    /// Called on every text or password edit; edits made by code while _sync is set, or while
    /// loading, do not change the selected tab.
    /// </summary>
    private void Update(int mode) { if (!_sync && !_vm.IsLoading) Switch(mode); }
    private void Switch(int mode)
    {
        // Skipping during loading keeps the view model's values fixed while a request is in
        // flight.
        if (_sync || _vm.IsLoading) return;
        _sync = true;
        try
        {
            // Setting SelectedTab raises Changed while _sync is still set, so the boxes are not
            // rewritten; Changed can still call ApplyState, and ApplyState runs again after the
            // finally block.
            _vm.SelectedTab = mode;
            if (mode == 0) { _vm.Email = _loginEmail.Text; _vm.Password = _password.Password; }
            else if (mode == 1) { _vm.FullName = _name.Text; _vm.Email = _registerEmail.Text; _vm.Password = _registerPassword.Password; }
        }
        finally { _sync = false; }
        ApplyState();
    }
    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (!_sync)
        {
            _sync = true;
            try
            {
                // Email is shared by both forms, so a new value goes only into the box of the
                // active form: the registration box when IsRegisterTab is true, otherwise the
                // login box.
                if (e.PropertyName == nameof(_vm.Email)) { if (_vm.IsRegisterTab) _registerEmail.Text = _vm.Email; else _loginEmail.Text = _vm.Email; }
                if (e.PropertyName == nameof(_vm.FullName)) _name.Text = _vm.FullName;
                if (e.PropertyName == nameof(_vm.Password))
                {
                    // An empty password clears both boxes; any other value goes only into the
                    // active form's box.
                    if (string.IsNullOrEmpty(_vm.Password))
                    {
                        _password.Password = _registerPassword.Password = string.Empty;
                    }
                    else
                    {
                        if (_vm.IsRegisterTab) _registerPassword.Password = _vm.Password;
                        else _password.Password = _vm.Password;
                    }
                }
            }
            finally { _sync = false; }
        }
        // This check sits outside the _sync guard, so visibility is refreshed even when the change
        // came from Switch.
        if (e.PropertyName is nameof(_vm.SelectedTab) or nameof(_vm.IsLoading) or nameof(_vm.RequiresCaptcha)) ApplyState();
    }
    private void ApplyState()
    {
        // Tabs 0 and 1 both show the two-card form layout; any higher tab hides it. For example,
        // SelectedTab 2 hides the forms, and the recovery card shows if IsForgotPasswordTab is
        // true.
        _forms.Visibility = _vm.SelectedTab < 2 ? Visibility.Visible : Visibility.Collapsed;
        _recovery.Visibility = _vm.IsForgotPasswordTab ? Visibility.Visible : Visibility.Collapsed;
        _verify.Visibility = _vm.IsVerifyEmailTab ? Visibility.Visible : Visibility.Collapsed;
        _captcha.Visibility = _vm.RequiresCaptcha ? Visibility.Visible : Visibility.Collapsed;
        _password.Visibility = _registerPassword.Visibility = _forms.Visibility;
        // While loading, the form cards ignore pointer input and every text and password box is
        // disabled.
        _forms.IsHitTestVisible = !_vm.IsLoading;
        foreach (var control in new Control[] { _loginEmail, _registerEmail, _name, _password, _registerPassword })
            control.IsEnabled = !_vm.IsLoading;
    }
    /// <summary>
    /// The page owns the view model: it unsubscribes, clears both password boxes, then disposes the
    /// view model.
    /// </summary>
    public void Dispose()
    {
        _vm.PropertyChanged -= Changed;
        // Left set for good so that clearing the boxes below cannot reach Update or Switch and
        // copy the empty passwords into the view model.
        _sync = true;
        _password.Password = _registerPassword.Password = "";
        _vm.Dispose();
    }
}

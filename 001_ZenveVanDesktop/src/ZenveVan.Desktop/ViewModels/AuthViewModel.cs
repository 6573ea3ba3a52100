/*
 * Drives a sign-in window with four tabs: password login, registration, password reset and
 * email-code verification. The constructor wires one command per action, loads a remembered email
 * and checks the configured API host against a trusted list. Each async action follows the same
 * pattern: validate, set IsLoading, call the auth or account service, then map results and
 * exceptions to GeneralError or field errors. Registration, and a login that needs confirmation,
 * move the user to tab 3, where a one-second timer counts down the resend cooldown. After three
 * failed attempts an arithmetic captcha is required. Successful sign-in raises
 * AuthenticationSuccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Desktop.ViewModels;

/// <summary>
/// Field errors are kept both in the *Error string properties and in the base class via SetErrors,
/// and every validation pass re-queries the commands' CanExecute.
/// </summary>
public class AuthViewModel : ValidatableViewModelBase, IDisposable
{
    private static readonly Regex EmailRegex = new(
        "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IAuthenticationService _authService;
    private readonly IAccountLifecycleClient _accountLifecycle;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly ISettingsPersistence _settings;
    private readonly ApiServerOptions _apiOptions;
    private readonly ILogger<AuthViewModel> _logger;
    /// <summary>
    /// Its token is passed to every command's async method; CloseCommand and Dispose cancel it so
    /// in-flight requests stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Ticks once per second while a resend cooldown is running; it is started and stopped only
    /// through StartResendCooldown and the Tick handler.
    /// </summary>
    private readonly UiTimer _resendTimer;

    private bool _disposed;
    private int _selectedTab;
    private bool _isLoading;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _fullName = string.Empty;
    private string _verificationCode = string.Empty;
    private bool _isPasswordVisible;
    private bool _rememberMe = true;
    private string _emailError = string.Empty;
    private string _passwordError = string.Empty;
    private string _fullNameError = string.Empty;
    private string _verificationCodeError = string.Empty;
    private string _generalError = string.Empty;

    private bool _requiresCaptcha;
    private string _captchaQuestion = string.Empty;
    private string _captchaInput = string.Empty;
    private int _captchaExpected;
    /// <summary>
    /// Counts failures reported through OnAuthFailure; nothing in this class resets it, so once it
    /// reaches 3 a fresh captcha is generated on every later failure.
    /// </summary>
    private int _failedAttempts;
    private bool _showDomainWarning;
    private string _domainWarningText = string.Empty;
    private string _maskedEmail = string.Empty;
    private int _resendSecondsRemaining;
    /// <summary>
    /// True while a verification request is running, so a second click or Enter press cannot submit
    /// the same code twice.
    /// </summary>
    private bool _verifySubmitGuard;

    public AuthViewModel(
        IAuthenticationService authService,
        IAccountLifecycleClient accountLifecycle,
        IProductAnalyticsTracker analytics,
        ISettingsPersistence settings,
        ApiServerOptions apiOptions,
        ILogger<AuthViewModel> logger)
    {
        // The catch logs through the logger parameter rather than the field, so it still works if
        // the failure happened before the field was assigned.
        try
        {
            _authService = authService;
            _accountLifecycle = accountLifecycle;
            _analytics = analytics;
            _settings = settings;
            _apiOptions = apiOptions;
            _logger = logger;

            _logger.LogInformation("AuthViewModel: инициализация начата");

            _resendTimer = new UiTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick lowers the counter by one; when it reaches 0 the setter already refreshes
            // the resend state, and the next tick stops the timer and refreshes again.
            _resendTimer.Tick += (_, _) =>
            {
                if (ResendSecondsRemaining <= 0)
                {
                    _resendTimer.Stop();
                    OnPropertyChanged(nameof(CanResendCode));
                    OnPropertyChanged(nameof(ResendCountdownText));
                    NotifyAuthCommands();
                    return;
                }

                ResendSecondsRemaining--;
            };

            SelectedTab = 0;
            // Each command's CanExecute includes !IsLoading, so the IsLoading setter's
            // NotifyAuthCommands call disables every action while a request is in flight.
            LoginCommand = new AsyncRelayCommand(() => LoginAsync(_lifetime.Token), CanSubmitLogin);
            RegisterCommand = new AsyncRelayCommand(() => RegisterAsync(_lifetime.Token), CanSubmitRegister);
            ForgotPasswordCommand = new AsyncRelayCommand(() => ForgotPasswordAsync(_lifetime.Token), CanSubmitForgotPassword);
            VerifyEmailCommand = new AsyncRelayCommand(() => VerifyEmailAsync(_lifetime.Token), CanSubmitVerify);
            // Resend also needs CanResendCode, which is true only on the verify tab with no
            // cooldown left.
            ResendVerificationCommand = new AsyncRelayCommand(() => ResendVerificationAsync(_lifetime.Token), () => CanResendCode && !IsLoading);
            YandexLoginCommand = new AsyncRelayCommand(() => LoginWithYandexAsync(_lifetime.Token), () => !IsLoading);
            // Only cancels pending work and raises CloseRequested; disposal is left to whoever
            // calls Dispose.
            CloseCommand = new RelayCommand(() =>
            {
                _lifetime.Cancel();
                CloseRequested?.Invoke();
            }, null);

            // Email is assigned through its validating setter, so a remembered address is checked
            // as soon as it loads.
            LoadRememberedEmail();
            CheckApiDomain();
            _logger.LogInformation("AuthViewModel: инициализация завершена (SelectedTab={Tab})", SelectedTab);
        }
        catch (Exception ex)
        {
            // Rethrown after logging so the caller still sees the construction failure.
            logger.LogError(ex, "Ошибка инициализации AuthViewModel");
            throw;
        }
    }

    public string Email
    {
        get => _email;
        set => SetValidated(ref _email, value, nameof(Email));
    }

    public string Password
    {
        get => _password;
        set => SetValidated(ref _password, value, nameof(Password));
    }

    public string FullName
    {
        get => _fullName;
        set => SetValidated(ref _fullName, value, nameof(FullName));
    }

    public string VerificationCode
    {
        get => _verificationCode;
        set
        {
            // Keeps only the first six digits of whatever is typed or pasted: "12-34 5678" becomes
            // "123456", and null becomes "".
            var digits = new string((value ?? string.Empty).Where(char.IsDigit).Take(6).ToArray());
            if (SetValidated(ref _verificationCode, digits, nameof(VerificationCode)))
            {
                OnPropertyChanged(nameof(VerificationCodeDisplay));
            }
        }
    }

    /// <summary>
    /// Inserts a space after the third digit for display, for example "123456" becomes "123 456",
    /// while "12" stays "12".
    /// </summary>
    public string VerificationCodeDisplay =>
        VerificationCode.Length > 3
            ? $"{VerificationCode[..3]} {VerificationCode[3..]}"
            : VerificationCode;

    public int SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Notifications and ClearErrors run only on an actual change, so the initial
            // assignment of 0 in the constructor does nothing.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsLoginTab));
                OnPropertyChanged(nameof(IsRegisterTab));
                OnPropertyChanged(nameof(IsForgotPasswordTab));
                OnPropertyChanged(nameof(IsVerifyEmailTab));
                ClearErrors();
                // Tab 3 keeps GeneralError because EnterVerificationFlow writes its "code sent"
                // message before switching here; clearing it would erase that message.
                if (value != 3)
                {
                    GeneralError = string.Empty;
                }
            }
        }
    }

    public bool IsLoginTab => SelectedTab == 0;
    public bool IsRegisterTab => SelectedTab == 1;
    public bool IsForgotPasswordTab => SelectedTab == 2;
    public bool IsVerifyEmailTab => SelectedTab == 3;

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                NotifyAuthCommands();
            }
        }
    }

    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set => SetProperty(ref _isPasswordVisible, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public string EmailError
    {
        get => _emailError;
        private set => SetProperty(ref _emailError, value);
    }

    public string PasswordError
    {
        get => _passwordError;
        private set => SetProperty(ref _passwordError, value);
    }

    public string FullNameError
    {
        get => _fullNameError;
        private set => SetProperty(ref _fullNameError, value);
    }

    public string VerificationCodeError
    {
        get => _verificationCodeError;
        private set => SetProperty(ref _verificationCodeError, value);
    }

    public string GeneralError
    {
        get => _generalError;
        private set => SetProperty(ref _generalError, value);
    }

    public bool RequiresCaptcha
    {
        get => _requiresCaptcha;
        private set => SetProperty(ref _requiresCaptcha, value);
    }

    public string CaptchaQuestion
    {
        get => _captchaQuestion;
        private set => SetProperty(ref _captchaQuestion, value);
    }

    public string CaptchaInput
    {
        get => _captchaInput;
        set => SetProperty(ref _captchaInput, value);
    }

    public bool ShowDomainWarning
    {
        get => _showDomainWarning;
        private set => SetProperty(ref _showDomainWarning, value);
    }

    public string DomainWarningText
    {
        get => _domainWarningText;
        private set => SetProperty(ref _domainWarningText, value);
    }

    public string MaskedEmail
    {
        get => _maskedEmail;
        private set => SetProperty(ref _maskedEmail, value);
    }

    public int ResendSecondsRemaining
    {
        get => _resendSecondsRemaining;
        private set
        {
            // CanResendCode and ResendCountdownText derive from this counter, so they and the
            // commands are refreshed on every change, including each timer tick.
            if (SetProperty(ref _resendSecondsRemaining, value))
            {
                OnPropertyChanged(nameof(CanResendCode));
                OnPropertyChanged(nameof(ResendCountdownText));
                NotifyAuthCommands();
            }
        }
    }

    /// <summary>
    /// Requires the verify tab as well, so the resend command stays disabled on every other tab
    /// even when the cooldown is zero.
    /// </summary>
    public bool CanResendCode => ResendSecondsRemaining <= 0 && !IsLoading && IsVerifyEmailTab;

    public string ResendCountdownText => ResendSecondsRemaining > 0
        ? $"Отправить код повторно через {ResendSecondsRemaining} сек."
        : "Отправить код повторно";

    public ICommand LoginCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand ForgotPasswordCommand { get; }
    public ICommand VerifyEmailCommand { get; }
    public ICommand ResendVerificationCommand { get; }
    public ICommand YandexLoginCommand { get; }
    public ICommand CloseCommand { get; }

    public event Action? CloseRequested;
    public event Action? AuthenticationSuccess;

    private void LoadRememberedEmail()
    {
        // The load task is discarded, so the Get calls below read whatever the settings object
        // holds at that moment.
        _ = _settings.LoadAsync();
        if (_settings.Get("RememberEmail", false))
        {
            // Only used when the "RememberEmail" flag is stored as true; a missing stored email
            // becomes an empty string.
            Email = _settings.Get<string>("RememberedEmail", null) ?? string.Empty;
        }
    }

    /// <summary>
    /// A host counts as trusted if it equals an entry or is a subdomain of one: with "example.com"
    /// listed, "api.example.com" passes but "badexample.com" fails because a leading dot is
    /// required. An empty list marks every host untrusted.
    /// </summary>
    private void CheckApiDomain()
    {
        try
        {
            var host = new Uri(_apiOptions.BaseUrl).Host;
            var isTrusted = _apiOptions.TrustedHosts.Any(trusted =>
                host.Equals(trusted, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith($".{trusted}", StringComparison.OrdinalIgnoreCase));

            if (!isTrusted)
            {
                ShowDomainWarning = true;
                DomainWarningText = $"Внимание: API ({host}) не в списке доверенных. Убедитесь, что это официальный сервер Zalsalia.";
            }
        }
        catch
        {
            // Any exception, for example a relative or missing BaseUrl that Uri cannot parse, is
            // shown as an invalid-address warning instead of failing construction.
            ShowDomainWarning = true;
            DomainWarningText = "Некорректный адрес API-сервера в настройках.";
        }
    }

    /// <summary>
    /// Safe to call more than once. Cancelling first lets running requests stop before the token
    /// source is disposed. The password and code are cleared through their setters, so validation
    /// and notifications still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        _resendTimer.Dispose();
        Password = string.Empty;
        VerificationCode = string.Empty;
        _lifetime.Dispose();
    }

    /// <summary>
    /// Uses a null-conditional cast, so commands that are not AsyncRelayCommand, or not yet
    /// created, are skipped.
    /// </summary>
    private void NotifyAuthCommands()
    {
        foreach (var command in new ICommand[]
        {
            LoginCommand, RegisterCommand, ForgotPasswordCommand,
            VerifyEmailCommand, ResendVerificationCommand, YandexLoginCommand,
        })
        {
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private bool CanSubmitLogin() => !IsLoading;
    private bool CanSubmitRegister() => !IsLoading;
    private bool CanSubmitForgotPassword() => !IsLoading;
    /// <summary>
    /// Verification is allowed only with exactly six digits and no verify request already in
    /// flight.
    /// </summary>
    private bool CanSubmitVerify() => !IsLoading && !_verifySubmitGuard && VerificationCode.Length == 6;

    /// <summary>
    /// Each branch writes the visible error text and then mirrors it into the base error store; an
    /// empty message records no errors for that property.
    /// </summary>
    protected override void ValidateProperty(string propertyName)
    {
        switch (propertyName)
        {
            case nameof(Email):
                EmailError = string.IsNullOrWhiteSpace(Email)
                    ? "Укажите email"
                    : EmailRegex.IsMatch(Email)
                        ? string.Empty
                        : "Некорректный формат email";
                SetErrors(nameof(Email), string.IsNullOrEmpty(EmailError) ? [] : [EmailError]);
                break;
            case nameof(Password):
                // Checks run in order and the first failure wins. On the register tab, "abcdef"
                // asks for a digit and "ABC123" asks for a lowercase letter. No uppercase rule is
                // applied.
                PasswordError = string.IsNullOrWhiteSpace(Password)
                    ? "Укажите пароль"
                    : !IsRegisterTab
                        ? string.Empty // правила состава пароля — только для регистрации; вход проверяет сервер
                    : Password.Length < 6
                        ? "Минимум 6 символов"
                        : !Password.Any(char.IsDigit)
                            ? "Добавьте хотя бы одну цифру"
                            : !Password.Any(char.IsLower)
                                ? "Добавьте хотя бы одну строчную букву"
                                : string.Empty;
                SetErrors(nameof(Password), string.IsNullOrEmpty(PasswordError) ? [] : [PasswordError]);
                break;
            case nameof(FullName):
                // Off the register tab the name is not checked at all, and this early return also
                // skips the NotifyAuthCommands call at the end.
                if (!IsRegisterTab)
                {
                    return;
                }

                FullNameError = string.IsNullOrWhiteSpace(FullName)
                    ? "Укажите полное имя"
                    : FullName.Trim().Length < 2
                        ? "Минимум 2 символа"
                        : string.Empty;
                SetErrors(nameof(FullName), string.IsNullOrEmpty(FullNameError) ? [] : [FullNameError]);
                break;
            case nameof(VerificationCode):
                // An empty code shows no error while the user has not started typing; a partial
                // code such as "123" asks for six digits.
                VerificationCodeError = VerificationCode.Length == 0
                    ? string.Empty
                    : VerificationCode.Length != 6
                        ? "Введите 6 цифр"
                        : string.Empty;
                SetErrors(nameof(VerificationCode), string.IsNullOrEmpty(VerificationCodeError) ? [] : [VerificationCodeError]);
                break;
        }

        // Refreshes CanExecute after every validation, because CanSubmitVerify depends on the code
        // length.
        NotifyAuthCommands();
    }

    /// <summary>
    /// Email and Password are always checked; name and code are added only on the tab that shows
    /// them. Every tab change clears errors, so hidden fields leave no errors behind.
    /// </summary>
    protected override void ValidateAll()
    {
        ValidateProperty(nameof(Email));
        ValidateProperty(nameof(Password));
        if (IsRegisterTab)
        {
            ValidateProperty(nameof(FullName));
        }

        if (IsVerifyEmailTab)
        {
            ValidateProperty(nameof(VerificationCode));
        }
    }

    /// <summary>
    /// Passes automatically until GenerateCaptcha has run; after that, nothing in this class turns
    /// the requirement off again.
    /// </summary>
    private bool ValidateCaptcha()
    {
        if (!RequiresCaptcha)
        {
            return true;
        }

        // Surrounding spaces are ignored, so for "3 + 5" the input " 8 " passes, while "eight" or
        // an empty input fails.
        return int.TryParse(CaptchaInput.Trim(), out var answer) && answer == _captchaExpected;
    }

    private void GenerateCaptcha()
    {
        // The upper bound is exclusive, so each operand is 2 to 8 and the expected sum is 4 to 16.
        var a = RandomNumberGenerator.GetInt32(2, 9);
        var b = RandomNumberGenerator.GetInt32(2, 9);
        _captchaExpected = a + b;
        CaptchaQuestion = $"Сколько будет {a} + {b}?";
        CaptchaInput = string.Empty;
        RequiresCaptcha = true;
    }

    /// <summary>
    /// Records a failed attempt that counts toward the captcha. Network errors and unexpected
    /// exceptions set GeneralError directly and are not counted.
    /// </summary>
    private void OnAuthFailure(string message)
    {
        GeneralError = message;
        _failedAttempts++;
        // The third failure and every later one creates a new question and clears the previous
        // answer.
        if (_failedAttempts >= 3)
        {
            GenerateCaptcha();
        }
    }

    /// <summary>
    /// Goes through the setters, so bound fields are emptied in the UI and revalidated.
    /// </summary>
    private void ClearSensitiveData()
    {
        Password = string.Empty;
        CaptchaInput = string.Empty;
        VerificationCode = string.Empty;
    }

    /// <summary>
    /// Parameters come from the server when they are known; a registration call passes null for the
    /// masked email so that it is computed locally.
    /// </summary>
    private void EnterVerificationFlow(
        string? maskedEmail = null,
        bool? verificationEmailSent = null,
        int resendCooldownSeconds = 60)
    {
        // For example, a null or blank maskedEmail falls back to a mask built from the typed
        // Email.
        MaskedEmail = string.IsNullOrWhiteSpace(maskedEmail)
            ? MaskEmail(Email)
            : maskedEmail;
        VerificationCode = string.Empty;
        VerificationCodeError = string.Empty;
        // true and false produce a status line; null, meaning the server did not say whether mail
        // was sent, leaves the line empty.
        GeneralError = verificationEmailSent switch
        {
            true => $"Код отправлен на {MaskedEmail}.",
            false => "Письмо не удалось отправить. Нажмите «Отправить повторно».",
            _ => string.Empty,
        };
        // The tab switch has to come after GeneralError is set, because the SelectedTab setter
        // keeps GeneralError only for tab 3.
        SelectedTab = 3;
        StartResendCooldown(resendCooldownSeconds);
    }

    private static string MaskEmail(string email)
    {
        try
        {
            // Builds the exception object only to reuse its MaskedEmail computation; it is never
            // thrown. If construction fails, the result is "***".
            return new EmailVerificationRequiredException(email, null, false, 60, null).MaskedEmail;
        }
        catch
        {
            return "***";
        }
    }

    private void StartResendCooldown(int seconds)
    {
        // Negative values are clamped to 0, so StartResendCooldown(-5) leaves the counter at 0,
        // stops the timer and enables resend at once.
        ResendSecondsRemaining = Math.Max(0, seconds);
        if (ResendSecondsRemaining > 0)
        {
            _resendTimer.Start();
        }
        else
        {
            _resendTimer.Stop();
        }
    }

    private async Task PersistRememberEmailAsync()
    {
        _settings.Set("RememberEmail", RememberMe);
        // When RememberMe is off, the flag is stored as false and the saved email is overwritten
        // with an empty string.
        _settings.Set("RememberedEmail", RememberMe ? Email : string.Empty);
        await _settings.SaveAsync();
    }

    /// <summary>
    /// The password login path. Each outcome updates GeneralError, the captcha counter or the tab,
    /// and IsLoading is always reset in the finally block.
    /// </summary>
    private async Task LoginAsync(CancellationToken cancellationToken)
    {
        ValidateAll();
        // Invalid fields or a wrong captcha return before any request is made and before IsLoading
        // is set.
        if (HasErrors || !ValidateCaptcha())
        {
            return;
        }

        IsLoading = true;
        GeneralError = string.Empty;

        try
        {
            var success = await _authService.LoginAsync(Email, Password, cancellationToken);
            if (success)
            {
                // Settings are saved before the sensitive fields are cleared and before success is
                // announced, so listeners that close the window run only afterwards.
                await PersistRememberEmailAsync();
                ClearSensitiveData();
                // The analytics task is not awaited, so a slow or failing tracker does not delay
                // sign-in.
                _ = _analytics.TrackAsync("login", new Dictionary<string, string>
                {
                    ["method"] = "password",
                    ["client"] = "winui",
                });
                AuthenticationSuccess?.Invoke();
                return;
            }

            OnAuthFailure("Неверный email или пароль.");
        }
        catch (EmailVerificationRequiredException ex)
        {
            // An account that exists but is not confirmed goes to the code tab with the server's
            // masked email and cooldown; this does not count as a failed attempt.
            EnterVerificationFlow(ex.MaskedEmail, ex.VerificationEmailSent, ex.ResendCooldownSeconds);
        }
        catch (HttpRequestException)
        {
            // A network failure is not counted toward the captcha, since the credentials were
            // never checked.
            GeneralError = "Сервер недоступен. Проверьте подключение к интернету и повторите попытку.";
        }
        catch (InvalidOperationException ex)
        {
            // The mapper turns the exception into a user-facing message, with the given text as
            // fallback, and the attempt counts as a failure.
            OnAuthFailure(UserFacingErrorMapper.MapAuthInvalidOperation(ex, "Ошибка входа. Повторите позже."));
        }
        catch (Exception ex)
        {
            // Unknown errors are logged with details but shown to the user only as a generic
            // message.
            _logger.LogError(ex, "Ошибка входа");
            GeneralError = "Ошибка входа. Повторите позже.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The same validate, request and map pattern as LoginAsync, with the name field included by
    /// ValidateAll on this tab.
    /// </summary>
    private async Task RegisterAsync(CancellationToken cancellationToken)
    {
        ValidateAll();
        if (HasErrors || !ValidateCaptcha())
        {
            return;
        }

        IsLoading = true;
        GeneralError = string.Empty;

        try
        {
            // The only success path here is a result that requires email confirmation; any other
            // result is treated as a failed registration.
            var result = await _authService.RegisterAsync(Email, Password, FullName, cancellationToken);
            // Password is kept rather than cleared, because VerifyEmailAsync signs in with it once
            // the code is confirmed.
            if (result.RequiresEmailConfirmation)
            {
                CaptchaInput = string.Empty;
                _ = _analytics.TrackAsync("registration", new Dictionary<string, string>
                {
                    ["method"] = "password",
                    ["client"] = "winui",
                });
                EnterVerificationFlow(null, result.EmailSent, result.ResendCooldownSeconds);
                // When the mail was not sent, a server message replaces the generic retry text set
                // by EnterVerificationFlow; without one, that text stays.
                if (!result.EmailSent && !string.IsNullOrWhiteSpace(result.UserMessage))
                {
                    GeneralError = UserFacingErrorMapper.MapOptionalDetail(
                        result.UserMessage,
                        "Не удалось отправить письмо подтверждения. Попробуйте позже.");
                }

                return;
            }

            OnAuthFailure("Не удалось зарегистрироваться. Проверьте данные и повторите.");
        }
        catch (HttpRequestException)
        {
            GeneralError = "Сервер недоступен. Проверьте подключение к интернету и повторите попытку.";
        }
        catch (InvalidOperationException ex)
        {
            OnAuthFailure(UserFacingErrorMapper.MapAuthInvalidOperation(ex, "Ошибка регистрации. Повторите позже."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка регистрации");
            GeneralError = "Ошибка регистрации. Повторите позже.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Confirms the six-digit code, then signs in with the Email and Password still held from
    /// registration or login.
    /// </summary>
    private async Task VerifyEmailAsync(CancellationToken cancellationToken)
    {
        ValidateProperty(nameof(VerificationCode));
        // Validation runs first so a short code shows its error, but only the length and the guard
        // decide whether to continue.
        if (VerificationCode.Length != 6 || _verifySubmitGuard)
        {
            return;
        }

        // The guard is set before IsLoading, because the IsLoading setter refreshes CanExecute and
        // CanSubmitVerify must already see the guard.
        _verifySubmitGuard = true;
        IsLoading = true;
        GeneralError = string.Empty;
        VerificationCodeError = string.Empty;

        try
        {
            var (success, error, _) = await _accountLifecycle.VerifyEmailCodeAsync(Email, VerificationCode, cancellationToken);
            if (!success)
            {
                // Known server codes get specific messages; any other code, including null, is
                // reported as a wrong code.
                VerificationCodeError = error switch
                {
                    "CODE_EXPIRED" => "Срок действия кода истёк. Запросите новый.",
                    "CODE_ATTEMPTS_EXHAUSTED" => "Слишком много попыток. Запросите новый код.",
                    "CODE_ALREADY_USED" => "Код уже использован. Запросите новый.",
                    _ => "Неверный код подтверждения.",
                };
                return;
            }

            // If the server accepts the code but the follow-up login fails, for example because
            // Password is empty, the user is sent to the login tab.
            var loginOk = await _authService.LoginAsync(Email, Password, cancellationToken);
            if (!loginOk)
            {
                // The tab is set before the message, since leaving tab 3 clears GeneralError.
                SelectedTab = 0;
                GeneralError = "Email подтверждён. Войдите в приложение.";
                return;
            }

            await PersistRememberEmailAsync();
            ClearSensitiveData();
            AuthenticationSuccess?.Invoke();
        }
        catch (HttpRequestException)
        {
            GeneralError = "Сервер недоступен. Проверьте подключение к интернету.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка подтверждения email");
            GeneralError = "Не удалось подтвердить email. Повторите позже.";
        }
        finally
        {
            // The explicit refresh covers the guard, which raises no notification of its own, even
            // when IsLoading was already false.
            _verifySubmitGuard = false;
            IsLoading = false;
            NotifyAuthCommands();
        }
    }

    /// <summary>
    /// Runs only when CanResendCode holds, so direct calls outside the verify tab or during a
    /// cooldown do nothing.
    /// </summary>
    private async Task ResendVerificationAsync(CancellationToken cancellationToken)
    {
        if (!CanResendCode)
        {
            return;
        }

        IsLoading = true;
        GeneralError = string.Empty;

        try
        {
            var (success, error, _, cooldownSeconds) = await _accountLifecycle.ResendVerificationAnonymousAsync(Email, cancellationToken);
            if (success)
            {
                // The server's cooldown is used only if it is positive; null or 0 falls back to 60
                // seconds.
                StartResendCooldown(cooldownSeconds is > 0 ? cooldownSeconds.Value : 60);
                GeneralError = "Новый код отправлен.";
                return;
            }

            // Both rate-limit errors also restart the countdown, so the button stays disabled for
            // the period the server reports.
            if (error == "RESEND_COOLDOWN" || error == "RESEND_HOURLY_LIMIT")
            {
                StartResendCooldown(cooldownSeconds is > 0 ? cooldownSeconds.Value : 60);
                GeneralError = error == "RESEND_HOURLY_LIMIT"
                    ? "Достигнут лимит отправки. Попробуйте позже."
                    : "Подождите перед повторной отправкой.";
                return;
            }

            GeneralError = "Не удалось отправить код. Повторите позже.";
        }
        catch (HttpRequestException)
        {
            GeneralError = "Сервер недоступен. Проверьте подключение к интернету.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Resend verification failed");
            GeneralError = "Не удалось отправить код. Повторите позже.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The external sign-in path has no field validation and no captcha, and its failures do not
    /// count toward the captcha.
    /// </summary>
    private async Task LoginWithYandexAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        GeneralError = string.Empty;

        try
        {
            var success = await _authService.LoginWithYandexAsync(cancellationToken);
            // Success needs both the call's result and an authenticated session; a true result
            // without a session gets its own message below.
            if (success && _authService.IsAuthenticated)
            {
                await PersistRememberEmailAsync();
                _ = _analytics.TrackAsync("login", new Dictionary<string, string>
                {
                    ["method"] = "yandex",
                    ["client"] = "winui",
                });
                AuthenticationSuccess?.Invoke();
                return;
            }

            // For example, success=true with IsAuthenticated=false shows the missing-token text,
            // while success=false shows the plain "not completed" text.
            GeneralError = success
                ? "Вход через Яндекс не завершён: сервер не вернул токен. Перезапустите приложение и попробуйте снова."
                : "Вход через Яндекс не завершён.";
        }
        catch (HttpRequestException)
        {
            GeneralError = "Сервер недоступен. Невозможно начать вход через Яндекс.";
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Яндекс OAuth");
            GeneralError = UserFacingErrorMapper.MapAuthInvalidOperation(
                ex,
                "Ошибка входа через Яндекс. Повторите попытку.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Яндекс OAuth");
            GeneralError = "Ошибка входа через Яндекс. Повторите попытку.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sends a reset request for the typed email and reports the outcome in GeneralError.
    /// </summary>
    private async Task ForgotPasswordAsync(CancellationToken cancellationToken)
    {
        // Only the Email field is revalidated, but HasErrors also reflects any errors already
        // recorded for other fields.
        ValidateProperty(nameof(Email));
        if (HasErrors)
        {
            return;
        }

        IsLoading = true;
        GeneralError = string.Empty;

        try
        {
            var sent = await _accountLifecycle.ForgotPasswordAsync(Email, cancellationToken);
            // A successful send gives the same wording whether or not the address is registered.
            GeneralError = sent
                ? "Если email зарегистрирован, письмо для сброса пароля отправлено."
                : "Не удалось отправить запрос. Проверьте подключение.";
        }
        catch (HttpRequestException)
        {
            GeneralError = "Сервер недоступен. Проверьте подключение к интернету.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Forgot password failed");
            GeneralError = "Не удалось отправить запрос. Повторите позже.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}

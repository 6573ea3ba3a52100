/*
 * Backs the account page: it loads the profile, the email confirmation state and the device
 * sessions, and runs password change, session revocation, logout everywhere, data export and the
 * deletion request against IAccountLifecycleClient. Every action runs through RunAsync, which
 * raises IsBusy so that all seven commands disable themselves, and which turns exceptions into
 * StatusMessage text. Password fields arrive as ISecretInput objects through BindPasswordBoxes;
 * until it is called, the password actions see empty text and stop with a prompt. Signing out is
 * left to whoever handles LogoutRequested.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;

namespace ZenveVan.Desktop.ViewModels;

/// <summary>
/// Страница аккаунта: профиль, подтверждение email, смена пароля, сессии устройств,
/// выход везде, экспорт данных и запрос на удаление (IAccountLifecycleClient).
/// Завершение сессии в окне выполняет подписчик <see cref="LogoutRequested"/>.
/// </summary>
public sealed class AccountViewModel : ViewModelBase
{
    private readonly IAccountLifecycleClient _account;
    private readonly IAuthenticationService _auth;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly ILogger<AccountViewModel> _logger;
    private ISecretInput? _currentPassword, _newPassword, _deletePassword;
    /// <summary>
    /// _emailConfirmed starts true, so the resend command stays disabled until a profile reports an
    /// unconfirmed email.
    /// </summary>
    private bool _isBusy, _emailConfirmed = true;
    private string _fullName = "", _userEmail = "", _emailStatusText = "", _sessionsSummary = "", _statusMessage = "";

    public AccountViewModel(IAccountLifecycleClient account, IAuthenticationService auth, IDialogService dialogs,
        IUserNotificationService notifications, SubscriptionViewModel subscription, ILogger<AccountViewModel> logger)
    {
        (_account, _auth, _dialogs, _notifications, Subscription, _logger) = (account, auth, dialogs, notifications, subscription, logger);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        ResendVerificationCommand = new AsyncRelayCommand(ResendVerificationAsync, () => !IsBusy && !_emailConfirmed);
        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync, () => !IsBusy);
        // Revoking is allowed only for a non-null session whose IsCurrent is false.
        RevokeSessionCommand = new AsyncRelayCommand<UserSessionInfo?>(RevokeSessionAsync, s => !IsBusy && s is { IsCurrent: false });
        LogoutEverywhereCommand = new AsyncRelayCommand(LogoutEverywhereAsync, () => !IsBusy);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => !IsBusy);
        DeleteRequestCommand = new AsyncRelayCommand(DeleteRequestAsync, () => !IsBusy);
    }

    /// <summary>Просит окно завершить сессию (выход, возврат ко входу).</summary>
    public event EventHandler? LogoutRequested;

    public SubscriptionViewModel Subscription { get; }
    public ObservableCollection<UserSessionInfo> Sessions { get; } = [];
    public string FullName { get => _fullName; private set => Set(ref _fullName, value); }
    public string UserEmail { get => _userEmail; private set => Set(ref _userEmail, value); }
    public string EmailStatusText { get => _emailStatusText; private set => Set(ref _emailStatusText, value); }
    public string SessionsSummary { get => _sessionsSummary; private set => Set(ref _sessionsSummary, value); }
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            // Each command in this list was created as AsyncRelayCommand in the constructor, so
            // the cast holds; the revoke command is generic and is raised separately.
            foreach (var command in new ICommand[] { RefreshCommand, ResendVerificationCommand, ChangePasswordCommand, LogoutEverywhereCommand, ExportCommand, DeleteRequestCommand })
                ((AsyncRelayCommand)command).RaiseCanExecuteChanged();
            RevokeSessionCommand.RaiseCanExecuteChanged();
        }
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public ICommand ResendVerificationCommand { get; }
    public ICommand ChangePasswordCommand { get; }
    public AsyncRelayCommand<UserSessionInfo?> RevokeSessionCommand { get; }
    public ICommand LogoutEverywhereCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand DeleteRequestCommand { get; }

    /// <summary>Поля паролей страницы: текущий, новый и пароль для запроса удаления.</summary>
    public void BindPasswordBoxes(ISecretInput current, ISecretInput changed, ISecretInput delete) =>
        (_currentPassword, _newPassword, _deletePassword) = (current, changed, delete);

    /// <summary>
    /// The context string labels both the log entry and the user message built by
    /// UserFacingErrorMapper.
    /// </summary>
    private async Task RunAsync(string context, Func<Task> action)
    {
        IsBusy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Аккаунт: {Context}", context);
            StatusMessage = UserFacingErrorMapper.ToUserMessage(ex, context);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task RefreshAsync() => RunAsync("Обновление профиля", async () =>
    {
        var profile = await _account.GetProfileAsync();
        // A missing or blank name falls back to a placeholder. A missing profile email falls back
        // to the authentication service's email, then to empty.
        FullName = string.IsNullOrWhiteSpace(profile?.FullName) ? "Пользователь" : profile.FullName;
        UserEmail = profile?.Email is { Length: > 0 } email ? email : _auth.UserEmail ?? "";
        // A null profile counts as confirmed, which keeps the resend command disabled.
        _emailConfirmed = profile?.EmailConfirmed ?? true;
        EmailStatusText = _emailConfirmed ? "Email подтверждён" : "Email не подтверждён. Отправьте письмо ещё раз и перейдите по ссылке.";
        await LoadSessionsAsync();
        StatusMessage = "";
        // The subscription refresh is awaited last, so a failure earlier in the profile or session
        // load skips it.
        await Subscription.RefreshCommand.ExecuteAsync(null);
    });

    private async Task LoadSessionsAsync()
    {
        var sessions = await _account.GetSessionsAsync();
        Sessions.Clear();
        // The current session is listed first, then the rest by last use (or creation time when
        // never used), newest first.
        foreach (var session in sessions.OrderByDescending(s => s.IsCurrent).ThenByDescending(s => s.LastUsedAt ?? s.CreatedAt))
            Sessions.Add(session);
        SessionsSummary = $"Активных сессий: {Sessions.Count}. Завершить можно любую, кроме текущей.";
    }

    private Task ResendVerificationAsync() => RunAsync("Отправка письма", async () =>
        StatusMessage = await _account.ResendEmailVerificationAsync()
            ? "Письмо для подтверждения отправлено."
            : "Письмо не отправлено. Повторите позже.");

    private Task ChangePasswordAsync() => RunAsync("Смена пароля", async () =>
    {
        var current = _currentPassword?.Password ?? "";
        var next = _newPassword?.Password ?? "";
        // The first failing rule wins. Example: with current "old1", a new "abc" fails the
        // 6-character minimum, "abcdef" fails the digit rule and "ABCDE1" fails the lowercase
        // rule.
        var problem = string.IsNullOrEmpty(current) ? "Введите текущий пароль."
            : next.Length < 6 ? "Новый пароль: минимум 6 символов."
            : !next.Any(char.IsDigit) ? "Новый пароль: добавьте хотя бы одну цифру."
            : !next.Any(char.IsLower) ? "Новый пароль: добавьте хотя бы одну строчную букву."
            : next == current ? "Новый пароль совпадает с текущим." : null;
        if (problem is not null)
        {
            StatusMessage = problem;
            return;
        }
        if (await _account.ChangePasswordAsync(current, next))
        {
            // Both fields are cleared only after the server accepts the change; on refusal they
            // keep their text for correction.
            _currentPassword!.Password = _newPassword!.Password = "";
            StatusMessage = "Пароль изменён.";
        }
        else StatusMessage = "Пароль не изменён. Проверьте текущий пароль.";
    });

    /// <summary>
    /// A null parameter returns without calling RunAsync, so IsBusy does not change.
    /// </summary>
    private Task RevokeSessionAsync(UserSessionInfo? session) => session is null ? Task.CompletedTask : RunAsync("Завершение сессии", async () =>
    {
        StatusMessage = await _account.RevokeSessionAsync(session.Id)
            ? $"Сессия «{session.DisplayDeviceName}» завершена."
            : "Сессию не удалось завершить: возможно, она уже закрыта.";
        // The list is reloaded whether or not revocation succeeded, so a session closed elsewhere
        // disappears.
        await LoadSessionsAsync();
    });

    private Task LogoutEverywhereAsync() => RunAsync("Выход на всех устройствах", async () =>
    {
        // Declining the confirmation returns normally, and RunAsync still clears IsBusy.
        if (!await _notifications.ShowConfirmationAsync("Завершить все сессии, включая эту? Потребуется войти заново.", "Выход везде"))
            return;
        if (!await _account.LogoutEverywhereAsync())
        {
            StatusMessage = "Не удалось завершить сессии. Повторите позже.";
            return;
        }
        // Raised only after the server confirms; the subscriber performs the actual sign-out in
        // the window.
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    });

    private Task ExportAsync() => RunAsync("Экспорт данных", async () =>
    {
        var path = await _dialogs.SaveFileDialogAsync("JSON|*.json", $"zenvevan-data-{DateTime.Now:yyyyMMdd}.json");
        if (string.IsNullOrWhiteSpace(path)) return;
        var json = await _account.ExportDataJsonAsync();
        // UTF8Encoding(false) writes the JSON without a byte order mark. An empty dialog result
        // earlier skips both the request and the write.
        await File.WriteAllTextAsync(path, json, new UTF8Encoding(false));
        StatusMessage = $"Данные сохранены: {path}";
    });

    private Task DeleteRequestAsync() => RunAsync("Запрос на удаление", async () =>
    {
        var password = _deletePassword?.Password ?? "";
        if (string.IsNullOrEmpty(password))
        {
            StatusMessage = "Введите пароль, чтобы запросить удаление аккаунта.";
            return;
        }
        if (!await _notifications.ShowConfirmationAsync("Отправить запрос на удаление аккаунта и всех данных?", "Удаление аккаунта"))
            return;
        StatusMessage = await _account.RequestAccountDeletionAsync(password)
            ? "Запрос на удаление принят. Подтвердите его по ссылке из письма."
            : "Запрос не принят. Проверьте пароль.";
        // The delete password is cleared after both outcomes. The field is non-null here because
        // an empty password would have returned earlier.
        _deletePassword!.Password = "";
    });
}

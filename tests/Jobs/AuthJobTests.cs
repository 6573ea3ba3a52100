/*
 * Runs the desktop sign-in page and account page view models against the fixture's HTTP server,
 * with each test building its own DesktopHost on server.BaseUrl. Accounts are prepared in one of
 * two ways: through the server's register and verify-email endpoints (RegisteredAsync), or through
 * server.SignedInAsync. Each test then runs page commands and asserts the properties the user
 * would see. SignInPageAsync loads persisted settings before it creates a page model, so a second
 * host started later sees what the first one saved. Dialogs are answered through
 * host.Fake.Answers, and host.Fake.Calls holds the names of answered calls so tests can count
 * them.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Вход и аккаунт: страница входа, сессия, страница аккаунта, выход, юридическое согласие.</summary>
[Collection(StandInCollection.Name)]
public class AuthJobTests(StandInFixture server)
{
    /// <summary>
    /// Shared with the fixture, so accounts created by server.SignedInAsync and by RegisteredAsync
    /// accept the same password.
    /// </summary>
    private const string Password = StandInFixture.Password;

    /// <summary>Поле пароля страницы (SecretInput над PasswordBox в WinUI).</summary>
    private sealed class Secret(string value = "") : ISecretInput
    {
        public string Password { get; set; } = value;
    }

    /// <summary>Запуск программы, как App.StartAsync: настройки, затем новая страница входа (App.ShowSignIn создаёт модель на каждую страницу).</summary>
    private async Task<(DesktopHost Host, AuthViewModel Page)> SignInPageAsync()
    {
        // Each call yields a new host, so a second call in the same test behaves like a second
        // launch of the program.
        var host = new DesktopHost(server.BaseUrl);
        // Settings must be loaded before the page model exists, because the page reads the
        // remembered email when it is created.
        await host.Get<ISettingsPersistence>().LoadAsync();
        return (host, SignInPage(host));
    }

    /// <summary>
    /// ActivatorUtilities resolves constructor arguments from the host's services but always
    /// constructs a new AuthViewModel, so each call gives a fresh page with no state from an
    /// earlier one.
    /// </summary>
    private static AuthViewModel SignInPage(DesktopHost host) => ActivatorUtilities.CreateInstance<AuthViewModel>(host.Services);


    /// <summary>
    /// Creates an account through the server's own endpoints and returns its unique email; the
    /// password defaults to the shared Password when null is passed.
    /// </summary>
    private async Task<string> RegisteredAsync(string? password = null)
    {
        var email = StandInFixture.NewEmail();
        // Аккаунт, заведённый на сайте: сервер проверяет только длину пароля.
        (await server.Server.PostAsJsonAsync("/api/auth/register", new { email, password = password ?? Password, fullName = "Сидорова Анна" })).EnsureSuccessStatusCode();
        (await server.Server.PostAsJsonAsync("/api/auth/verify-email", new { email, code = await server.CodeAsync(email) })).EnsureSuccessStatusCode();
        return email;
    }

    [Fact]
    public async Task PasswordLoginAsksCaptchaAfterThreeFailuresAndRemembersEmail()
    {
        var email = await RegisteredAsync();
        var (host, page) = await SignInPageAsync();
        using (host)
        {
            // Counts AuthenticationSuccess events, so the test can prove the attempt blocked by
            // the captcha did not sign in.
            var signedIn = 0;
            page.AuthenticationSuccess += () => signedIn++;
            page.Email = email;
            // Three wrong-password attempts, each expected to show the generic credentials error;
            // after the third the page must ask for a captcha.
            for (var i = 0; i < 3; i++)
            {
                page.Password = "wrong-pass1";
                await Run(page.LoginCommand);
                Assert.Equal("Неверный email или пароль.", page.GeneralError);
            }
            Assert.True(page.RequiresCaptcha);

            page.Password = Password;
            await Run(page.LoginCommand); // без ответа на вопрос запрос не уходит
            Assert.Equal(0, signedIn);
            // Answers the captcha by pulling every integer out of the question and summing them;
            // for example, a question containing 3 and 4 gets the answer "7".
            var numbers = System.Text.RegularExpressions.Regex.Matches(page.CaptchaQuestion, @"\d+").Select(m => int.Parse(m.Value)).ToList();
            page.CaptchaInput = numbers.Sum().ToString();
            await Run(page.LoginCommand);

            Assert.Equal(1, signedIn);
            Assert.True(host.Get<IAuthenticationService>().IsAuthenticated);
            // A successful login empties the password field.
            Assert.Equal("", page.Password);
        }

        // A fresh host and page must come up with the email remembered by the first session, which
        // only works because SignInPageAsync loads settings first.
        var (next, again) = await SignInPageAsync(); // следующий запуск программы
        using (next)
            Assert.Equal(email, again.Email);
    }

    [Fact]
    public async Task RegisterThenConfirmCodeSignsIn()
    {
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        var signedIn = false;
        page.AuthenticationSuccess += () => signedIn = true;
        var email = StandInFixture.NewEmail();
        // Tab 1 is the registration tab.
        page.SelectedTab = 1;
        (page.FullName, page.Email, page.Password) = ("Петров Пётр", email, "abc123");

        await Run(page.RegisterCommand);
        Assert.True(page.IsVerifyEmailTab);
        // The message embeds MaskedEmail, so the assertion follows whatever masking the page
        // applies.
        Assert.Equal($"Код отправлен на {page.MaskedEmail}.", page.GeneralError);

        var code = await server.CodeAsync(email);
        // Picks one of two fixed codes, chosen so that it can never equal the issued code, which
        // guarantees the first verification fails.
        page.VerificationCode = code == "000000" ? "111111" : "000000";
        await Run(page.VerifyEmailCommand);
        Assert.Equal("Неверный код подтверждения.", page.VerificationCodeError);

        page.VerificationCode = code;
        await Run(page.VerifyEmailCommand);
        Assert.True(signedIn);
        Assert.Equal(email, host.Get<IAuthenticationService>().UserEmail);
    }

    [Fact]
    public async Task UnconfirmedLoginOpensCodeFormAndResendsCodeAfterCooldown()
    {
        // Registers without verifying, so the later login meets an unconfirmed account.
        var email = StandInFixture.NewEmail();
        (await server.Server.PostAsJsonAsync("/api/auth/register", new { email, password = Password })).EnsureSuccessStatusCode();
        // The first code is kept to prove that the resend issues a different one.
        var first = await server.CodeAsync(email);
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        (page.Email, page.Password) = (email, Password);

        await Run(page.LoginCommand);
        Assert.True(page.IsVerifyEmailTab);
        // Right after the verify tab opens, resending is disabled and a countdown is shown.
        Assert.False(page.ResendVerificationCommand.CanExecute(null));
        Assert.StartsWith("Отправить код повторно через", page.ResendCountdownText);

        // Polls every 250 ms for up to 75 s until the cooldown ends; the deadline keeps the test
        // from hanging if CanResendCode never turns true.
        var deadline = DateTime.UtcNow.AddSeconds(75); // минута ожидания, как у пользователя
        while (!page.CanResendCode && DateTime.UtcNow < deadline) await Task.Delay(250);
        await Run(page.ResendVerificationCommand);

        Assert.Equal("Новый код отправлен.", page.GeneralError);
        // CodeAsync now returns the latest code, which must differ from the first one.
        Assert.NotEqual(first, await server.CodeAsync(email));
        page.VerificationCode = await server.CodeAsync(email);
        await Run(page.VerifyEmailCommand);
        Assert.True(host.Get<IAuthenticationService>().IsAuthenticated);
    }

    [Fact]
    public async Task ForgotPasswordSendsRequest()
    {
        var email = await RegisteredAsync();
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        // Tab 2 is the forgot-password form.
        page.SelectedTab = 2;
        // An empty email is rejected on the client: only the field error is set and no general
        // message appears.
        page.Email = "";
        await Run(page.ForgotPasswordCommand);
        Assert.Equal("Укажите email", page.EmailError);
        Assert.Equal("", page.GeneralError);

        page.Email = email;
        await Run(page.ForgotPasswordCommand);
        // The same reply text is expected whether or not the email exists, since the page cannot
        // tell the two apart.
        Assert.Equal("Если email зарегистрирован, письмо для сброса пароля отправлено.", page.GeneralError);
    }

    [Fact]
    public async Task YandexLoginCompletesThroughLoopbackCallback()
    {
        // Браузер: программа открывает URL через xdg-open (SafeLauncherService); «браузер» теста передаёт его HttpClient,
        // который идёт по перенаправлению заместителя (он играет Яндекс) на loopback-приёмник программы.
        var bin = TestEnvironment.NewDirectory();
        // The fake xdg-open writes the URL to a .tmp file and then renames it, so the polling loop
        // never reads a half-written URL.
        var opened = Path.Combine(bin, "url");
        var script = Path.Combine(bin, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the script's directory first on PATH makes the program's URL launch run the
        // script instead of a real browser.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var (host, page) = await SignInPageAsync();
            using var _ = host;
            var signedIn = false;
            page.AuthenticationSuccess += () => signedIn = true;

            // The command is started but not awaited yet, because it completes only after the
            // loopback callback arrives.
            var login = Run(page.YandexLoginCommand);
            // Waits up to 100 × 100 ms for the script to record the URL.
            for (var i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(100);
            using var browser = new HttpClient();
            // HttpClient follows the server's redirects, so the final response comes from the
            // program's loopback receiver.
            var callback = await browser.GetAsync(File.ReadAllText(opened));
            // The login command is awaited only after the callback, since it is waiting for that
            // callback.
            await login;

            // The authority of the final request proves the redirect chain ended at the program's
            // loopback receiver.
            Assert.Equal("127.0.0.1:7890", callback.RequestMessage!.RequestUri!.Authority);
            Assert.Contains("Вход выполнен", await callback.Content.ReadAsStringAsync());
            Assert.True(signedIn, page.GeneralError);
            Assert.Equal("yandex.user@yandex.ru", host.Get<IAuthenticationService>().UserEmail);
        }
        finally
        {
            // PATH is restored in finally so later tests in the process do not pick up the script.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task SavedSessionIsRestoredAtStartAndCarriesBearer()
    {
        var (first, email) = await server.SignedInAsync();
        // Disposing the first host plays the role of closing the program; the saved session must
        // outlive it.
        first.Dispose(); // программа закрыта

        using var host = new DesktopHost(server.BaseUrl);
        var auth = host.Get<IAuthenticationService>();
        // && short-circuits, so validation runs only after a session was restored.
        Assert.True(await auth.TryRestorePersistedSessionAsync() && await auth.ValidateCurrentUserAsync());
        var account = host.Get<AccountViewModel>();
        await account.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(email, account.UserEmail);
        Assert.Equal("Иванов Иван Иванович", account.FullName);
        // Файл refresh-токена вне Windows не открыть другому пользователю машины.
        var secrets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVEVAN", "secrets");
        // The mask keeps only group and other read/execute bits, and all of them must be cleared
        // on the secrets directory.
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(secrets) & (UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute));
    }

    [Fact]
    public async Task AccountPageShowsProfileChangesPasswordRevokesSessionExportsAndRequestsDeletion()
    {
        var (host, email) = await server.SignedInAsync();
        using var _ = host;
        // A second host signs in with the same account to create the extra session that is revoked
        // later.
        using (var laptop = new DesktopHost(server.BaseUrl))
            Assert.True(await laptop.Get<IAuthenticationService>().LoginAsync(email, Password));
        var vm = host.Get<AccountViewModel>();
        var (current, changed, delete) = (new Secret(), new Secret(), new Secret());
        // The three inputs are bound in the order current password, new password, deletion
        // password, matching how the test fills them.
        vm.BindPasswordBoxes(current, changed, delete);

        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Email подтверждён", vm.EmailStatusText);
        Assert.False(vm.ResendVerificationCommand.CanExecute(null));
        Assert.True(vm.Sessions[0].IsCurrent);
        // Expects three sessions with the current one listed first.
        Assert.Equal(3, vm.Sessions.Count); // подтверждение кода, вход здесь, вход на ноутбуке
        // The current session can never be revoked from this page.
        Assert.False(vm.RevokeSessionCommand.CanExecute(vm.Sessions[0]));

        // Revokes the last listed session, which is then named in the status message.
        await vm.RevokeSessionCommand.ExecuteAsync(vm.Sessions[^1]);
        Assert.Equal("Сессия «Неизвестное устройство» завершена.", vm.StatusMessage);
        Assert.Equal(2, vm.Sessions.Count);

        (current.Password, changed.Password) = (Password, "new-pass42");
        await Run(vm.ChangePasswordCommand);
        Assert.Equal("Пароль изменён.", vm.StatusMessage);
        // A separate host must accept the new password, proving the change reached the server.
        using (var other = new DesktopHost(server.BaseUrl))
            Assert.True(await other.Get<IAuthenticationService>().LoginAsync(email, "new-pass42"));

        var file = Path.Combine(TestEnvironment.NewDirectory(), "data.json");
        // The save dialog answer supplies the export path.
        host.Fake.Answers["SaveFileDialogAsync"] = _ => file;
        await Run(vm.ExportCommand);
        Assert.Equal($"Данные сохранены: {file}", vm.StatusMessage);
        // The export file is JSON, with the account email under profile.email.
        Assert.Equal(email, JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("profile").GetProperty("email").GetString());

        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        delete.Password = "new-pass42";
        await Run(vm.DeleteRequestCommand);
        Assert.Equal("Запрос на удаление принят. Подтвердите его по ссылке из письма.", vm.StatusMessage);
        // After a deletion request the deletion password input is cleared.
        Assert.Equal("", delete.Password);
    }

    [Fact]
    public async Task DeletionLinkFromTheMailDeletesAccountAndSignInIsRefused()
    {
        var (host, email) = await server.SignedInAsync();
        using var _ = host;
        var vm = host.Get<AccountViewModel>();
        // Only the deletion input holds a password, which is enough for the deletion request.
        vm.BindPasswordBoxes(new Secret(), new Secret(), new Secret(Password));
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        await Run(vm.DeleteRequestCommand);
        Assert.Equal("Запрос на удаление принят. Подтвердите его по ссылке из письма.", vm.StatusMessage);

        // Ссылка из письма (заместитель печатает её в консоль, как код подтверждения), открытая в браузере.
        var mail = await server.Server.GetFromJsonAsync<Dictionary<string, string?>>($"/test/emails/{Uri.EscapeDataString(email)}");
        (await server.Server.GetAsync(mail!["deletionLink"])).EnsureSuccessStatusCode();

        // The old host's token is rejected once the account is deleted.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await host.Get<HttpClient>().GetAsync("api/auth/me")).StatusCode);
        using var other = new DesktopHost(server.BaseUrl);
        // LoginAsync reports the refused sign-in as an InvalidOperationException whose message is
        // the server error code.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => other.Get<IAuthenticationService>().LoginAsync(email, Password));
        Assert.Equal("invalid_credentials", refused.Message);
    }

    [Fact]
    public async Task LogoutEndsSessionAndSignInPageWorksAgain()
    {
        var email = await RegisteredAsync();
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        (page.Email, page.Password) = (email, Password);
        await Run(page.LoginCommand);
        // The first page model is disposed before the account page is used, as it is when the
        // screen changes.
        page.Dispose(); // App.SetContent: страница входа закрыта и освобождает свою модель

        var auth = host.Get<IAuthenticationService>();
        var account = host.Get<AccountViewModel>();
        var ended = false;
        // The handler is async and may finish after the command returns, so completion is tracked
        // in ended.
        account.LogoutRequested += async (_, _) =>
        {
            // App.EndSessionAsync
            await host.Get<IAccountLifecycleClient>().ServerLogoutAsync();
            // Local logout runs only if the server logout left the service authenticated.
            if (auth.IsAuthenticated) await auth.LogoutAsync();
            ended = true;
        };
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        await Run(account.LogoutEverywhereCommand);
        // Polls up to 50 × 20 ms for the handler to finish.
        for (var i = 0; i < 50 && !ended; i++) await Task.Delay(20);

        Assert.False(auth.IsAuthenticated);
        // No refresh token may remain in the credential store after logout.
        Assert.False(await host.Get<ISecureCredentialStore>().LoadAnyRefreshTokenAsync() is { Length: > 0 });
        var again = SignInPage(host); // App.ShowSignIn: новая модель
        // The new page still shows the remembered email, so only the password is typed.
        Assert.Equal(email, again.Email);
        again.Password = Password;
        await Run(again.LoginCommand);
        Assert.True(auth.IsAuthenticated, again.GeneralError);
    }

    [Fact]
    public async Task LegalConsentBeforePaymentIsKeptLocallyAndOnServer()
    {
        var (host, _) = await server.SignedInAsync();
        using var __ = host;
        var legal = host.Get<ILegalConsentService>();
        var ballots = host.Get<BallotViewModel>();
        // The purchase picker answers with the first offered package, and the second item of the
        // selection is null.
        host.Fake.Answers["SelectPurchaseAsync"] = args => new PurchaseSelection(((IEnumerable<BallotPurchasePackage>)args[0]!).First(), null);
        host.Fake.Answers["ShowLegalAsync"] = _ => true;

        await Run(ballots.BuyBallotsCommand);
        // The legal dialog is shown exactly once before payment.
        Assert.Equal(1, host.Fake.Calls.Count(c => c == "ShowLegalAsync"));
        Assert.Contains("PurchasePackageAsync", host.Fake.Calls); // оплата — дальше, в окне оплаты (не проходит)

        var settings = host.Get<ISettingsPersistence>();
        var local = (await settings.LoadSettings()).LegalConsent!;
        // Local consent records the signed-in user id and the current offer version from the
        // default LegalUrlsOptions.
        Assert.Equal((host.Get<IAuthenticationService>().UserId, new LegalUrlsOptions().OfferVersion), (local.UserId, local.OfferVersion));
        var me = await host.Get<HttpClient>().GetFromJsonAsync<JsonElement>("api/auth/me");
        // The server profile reports the same privacy version, so the consent was also stored on
        // the server.
        Assert.Equal(local.PrivacyVersion, me.GetProperty("privacyVersion").GetString());

        // Локальная запись пропала (другой ПК): после входа App.OpenShellAsync берёт согласие с сервера.
        var cleared = await settings.LoadSettings();
        cleared.LegalConsent = null;
        await settings.SaveSettings(cleared);
        // With the local record cleared, consent counts as not accepted until SyncFromServerAsync
        // restores it.
        Assert.False(await legal.IsCurrentConsentAcceptedAsync());
        await legal.SyncFromServerAsync();
        Assert.True(await legal.IsCurrentConsentAcceptedAsync());
        await Run(ballots.BuyBallotsCommand);
        // The count is still one, so the second purchase did not ask for consent again.
        Assert.Equal(1, host.Fake.Calls.Count(c => c == "ShowLegalAsync"));
    }

    [Fact]
    public async Task SignInFormRulesCatchMistakesWithoutCallingServer()
    {
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        (page.Email, page.Password) = ("", "");
        await Run(page.LoginCommand);
        // Empty fields give both field errors before any request is made.
        Assert.Equal(("Укажите email", "Укажите пароль"), (page.EmailError, page.PasswordError));

        page.SelectedTab = 1;
        (page.FullName, page.Email, page.Password) = ("Петров Пётр", "student.example.ru", "abcdef");
        await Run(page.RegisterCommand);
        Assert.Equal(("Некорректный формат email", "Добавьте хотя бы одну цифру"), (page.EmailError, page.PasswordError));
        // The page stays on the registration tab after the rejection.
        Assert.True(page.IsRegisterTab);
        Assert.False(host.Get<IAuthenticationService>().IsAuthenticated);
    }

    [Fact]
    public async Task LoginAcceptsPasswordOutsideRegistrationRules()
    {
        // Пароль с сайта без строчных букв: правила регистрации ко входу не применяются, решает сервер.
        var email = await RegisteredAsync("ZENVEVAN-2026");
        var (host, page) = await SignInPageAsync();
        using var _ = host;
        (page.Email, page.Password) = (email, "ZENVEVAN-2026");
        // Setting the password on the login tab leaves PasswordError empty.
        Assert.Equal("", page.PasswordError);
        await Run(page.LoginCommand);
        Assert.True(host.Get<IAuthenticationService>().IsAuthenticated, page.GeneralError);
    }

    [Fact]
    public async Task AccountFormsRefuseEmptyPasswords()
    {
        var (host, _) = await server.SignedInAsync();
        using var __ = host;
        var vm = host.Get<AccountViewModel>();
        // Only the new-password input is filled, so both forms are missing the password they need.
        vm.BindPasswordBoxes(new Secret(), new Secret("new-pass42"), new Secret());
        await Run(vm.ChangePasswordCommand);
        Assert.Equal("Введите текущий пароль.", vm.StatusMessage);
        await Run(vm.DeleteRequestCommand);
        Assert.Equal("Введите пароль, чтобы запросить удаление аккаунта.", vm.StatusMessage);
        // The deletion form stops before asking for confirmation.
        Assert.DoesNotContain("ShowConfirmationAsync", host.Fake.Calls);
    }
}

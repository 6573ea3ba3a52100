using System.Net.Http.Json;
using System.Windows.Input;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.StandIn.ApiServer;
using ZenveVan.Tests.Desktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveVan.Tests.Jobs;

/// <summary>
/// Test classes in this collection share one server instance.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>
{
    public const string Name = "stand-in";
}

/// <summary>
/// Заместитель сервера (stubs/ApiServer) на 127.0.0.1 со свободным портом, один на все тесты заданий.
/// Пользователей тесты создают через саму программу; /test/* — только для кода подтверждения, начисления баллов и плана.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string Password = "Zenvevan-Test-2026!";
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";
    public HttpClient Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so the real address is read only after start.
        _app = StandInServer.Build(port: 0);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        Server = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    public async Task DisposeAsync()
    {
        Server.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>
    /// A new GUID each call gives every test its own user on the shared server.
    /// </summary>
    public static string NewEmail() => $"student.{Guid.NewGuid():N}@example.ru";

    /// <summary>Последний код подтверждения e-mail, который заместитель «отправил» (печатает в консоль).</summary>
    public async Task<string> CodeAsync(string email) =>
        (await Server.GetFromJsonAsync<Dictionary<string, string>>($"/test/emails/{Uri.EscapeDataString(email)}"))!["code"];

    /// <summary>
    /// A failed request throws from Result, and a non-success status throws from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public Task CreditAsync(string email, int amount) =>
        Server.PostAsJsonAsync("/test/ballots/credit", new { email, amount }).ContinueWith(t => t.Result.EnsureSuccessStatusCode());

    public Task ActivatePlanAsync(string email, string planId) =>
        Server.PostAsJsonAsync("/test/subscriptions/activate", new { email, planId }).ContinueWith(t => t.Result.EnsureSuccessStatusCode());

    /// <summary>Контейнер программы, направленный на заместителя, с зарегистрированным, подтверждённым и вошедшим пользователем.</summary>
    public async Task<(DesktopHost Host, string Email)> SignedInAsync()
    {
        var host = new DesktopHost(BaseUrl);
        var email = NewEmail();
        var auth = host.Get<IAuthenticationService>();
        await auth.RegisterAsync(email, Password, "Иванов Иван Иванович");
        // The code exists only after registration, so verification must follow it, and login must
        // follow verification.
        var (verified, error, _) = await host.Get<IAccountLifecycleClient>().VerifyEmailCodeAsync(email, await CodeAsync(email));
        Assert.True(verified, error);
        Assert.True(await auth.LoginAsync(email, Password));
        return (host, email);
    }
}

/// <summary>Выполняет команду страницы так, как её запускает кнопка, и ждёт окончания асинхронной команды.</summary>
public static class Commands
{
    /// <summary>
    /// Commands exposing ExecuteAsync(object) are awaited directly so the test waits for their
    /// work. Others run Execute on the thread pool.
    /// </summary>
    public static Task Run(ICommand command, object? parameter = null) =>
        command.GetType().GetMethod("ExecuteAsync", [typeof(object)]) is { } executeAsync
            ? (Task)executeAsync.Invoke(command, [parameter])!
            : Task.Run(() => command.Execute(parameter));

    /// <summary>Ждёт (до 10 с) значения, которое view model обновляет в фоне, например баланса после сигнала обновления.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        // 100 waits of 100 ms give the 10 s limit. The condition is checked once more after the
        // loop.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), what);
    }
}

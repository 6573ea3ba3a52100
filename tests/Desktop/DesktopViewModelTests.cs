using System.Net;
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using static ZenveVan.Tests.Desktop.DesktopHost;

namespace ZenveVan.Tests.Desktop;

public class DesktopViewModelTests
{
    /// <summary>Поддельный API: вход, справочники, баланс, оценка и генерация, аккаунт. Запросы записываются.</summary>
    private sealed class Server
    {
        public int Balance { get; set; } = 100;
        public List<string> Log { get; } = [];

        public async Task<HttpResponseMessage> Handle(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            lock (Log) Log.Add($"{request.Method} {path} {System.Text.RegularExpressions.Regex.Unescape(body)}");
            return path switch
            {
                "api/auth/login" => Json(new AuthResponse { Token = "acc", RefreshToken = "ref", UserId = "u1", Email = "s@uni.ru", Expires = DateTime.UtcNow.AddHours(1) }),
                "api/worktypes" => Json(new[] { new WorkTypeDefinition { Id = 1, Name = "Курсовая работа", Structure = "Введение\nЗаключение" } }),
                "api/teachers" => Json(new[] { new Teacher { Id = 3, FullName = "Петров Пётр Петрович", Position = "доцент" } }),
                "api/ballots/balance" => Json(new { balance = Balance }),
                "api/generation/estimate" => Json(new { cost = 10 }),
                "api/generation/review-quote" => Json(new GenerationReviewRepair { Available = true, Reason = "ok" }),
                "api/generation" when body.Contains("FragmentRegeneration") => Json(new GenerationResult
                    { Success = true, GeneratedText = "Тема\n\nПерегенерированный абзац про экономику региона.", GenerationId = "42" }),
                "api/generation" => Json(new GenerationResult
                    { Success = true, GeneratedText = "Тема\n\nВведение\n\nАбзац введения о развитии экономики региона.", GenerationId = "42", EstimatedCost = 10 }),
                "api/auth/me" => Json(new UserProfileDto { FullName = "Студент Иванов", Email = "s@uni.ru", EmailConfirmed = false }),
                "api/auth/sessions" => Json(new[]
                {
                    new UserSessionInfo { Id = Guid.Parse("00000000-0000-0000-0000-000000000001"), DeviceName = "Этот ПК", IsCurrent = true },
                    new UserSessionInfo { Id = Guid.Parse("00000000-0000-0000-0000-000000000002"), DeviceName = "Ноутбук" },
                }),
                "api/auth/export" => Json(new { email = "s@uni.ru", works = 1 }),
                _ when request.Method == HttpMethod.Delete && path.StartsWith("api/auth/sessions/") => new HttpResponseMessage(HttpStatusCode.OK),
                "api/auth/logout-all" => new HttpResponseMessage(HttpStatusCode.OK),
                _ => Json(new { code = "not_found" }, HttpStatusCode.NotFound),
            };
        }
    }

    private static async Task<DesktopHost> SignedInHost(Server server)
    {
        var host = new DesktopHost(server.Handle);
        Assert.True(await host.Get<IAuthenticationService>().LoginAsync("s@uni.ru", "pass1word"));
        return host;
    }

    [Fact]
    public void EveryViewModelResolvesAsCompositionRootRegistersIt()
    {
        using var host = new DesktopHost(new Server().Handle);
        var types = ViewModelTypes.ToList();
        Assert.Contains(typeof(GenerationViewModel), types);
        Assert.Contains(typeof(AccountViewModel), types);
        foreach (var type in types)
            Assert.NotNull(host.Services.GetService(type));
    }

    private static async Task<GenerationViewModel> FilledForm(DesktopHost host)
    {
        var vm = host.Get<GenerationViewModel>();
        await vm.InitializationTask;
        Assert.Equal("Курсовая работа", vm.SelectedWorkType);
        vm.Theme = "Развитие экономики региона";
        vm.StudentFullName = "Иванов Иван";
        vm.TeacherSearchText = "Петров";
        vm.SelectedTeacher = Assert.Single(vm.TeachersView);
        return vm;
    }

    [Fact]
    public async Task GenerateProducesResultFileAndStatusThenSaves()
    {
        var server = new Server();
        using var host = await SignedInHost(server);
        var vm = await FilledForm(host);
        Assert.True(vm.GenerateCommand.CanExecute(null));

        await ((AsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);

        Assert.Contains("экономики", vm.GeneratedText);
        Assert.Equal(42, vm.ResultHistoryId);
        Assert.Equal(FileGenerationOutcome.Completed, vm.FileStatus!.Outcome);
        Assert.True(vm.UseSavePrimaryAction);
        Assert.Contains(server.Log, l => l.StartsWith("POST api/generation {") && l.Contains("Развитие экономики региона") && l.Contains("Петров"));
        Assert.Contains("ShowGenerationStatusAsync", host.Fake.Calls);
        Assert.Contains("SaveAsync", host.Fake.Calls); // копия DOCX в «Загрузки»

        var path = Path.Combine(TestEnvironment.NewDirectory(), "work.docx");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => path;
        await ((AsyncRelayCommand)vm.SaveCommand).ExecuteAsync(null);
        Assert.True(new FileInfo(path).Length > 0);
        Assert.Equal(FileGenerationOutcome.Completed, vm.FileStatus!.Outcome);

        vm.Theme = "Другая тема";
        Assert.False(vm.UseSavePrimaryAction); // форма изменилась: главная кнопка снова генерирует
    }

    [Fact]
    public async Task UnpaidUserIsToldToBuyBallotsAndNothingIsGenerated()
    {
        var server = new Server { Balance = 3 };
        using var host = await SignedInHost(server);
        var vm = await FilledForm(host);

        await ((AsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);

        Assert.True(vm.NeedsBallotPurchase);
        Assert.Contains("Недостаточно баллов", vm.GenerationStatus);
        Assert.DoesNotContain(server.Log, l => l.StartsWith("POST api/generation {"));
        Assert.False(vm.GenerateCommand.CanExecute(null));
    }

    [Fact]
    public async Task FragmentIsRegeneratedAfterConfirmationAndCanBeUndone()
    {
        var server = new Server();
        using var host = await SignedInHost(server);
        var vm = await FilledForm(host);
        await ((AsyncRelayCommand)vm.GenerateCommand).ExecuteAsync(null);
        var original = vm.GeneratedText;
        var paragraph = "Абзац введения о развитии экономики региона.";
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;

        vm.SetPreviewSelection(original.IndexOf(paragraph, StringComparison.Ordinal), paragraph.Length);
        Assert.True(vm.RegenerateFragmentCommand.CanExecute(null));
        await ((AsyncRelayCommand)vm.RegenerateFragmentCommand).ExecuteAsync(null);

        Assert.Contains("Перегенерированный", vm.GeneratedText);
        Assert.Contains(server.Log, l => l.Contains("FragmentRegeneration") && l.Contains(paragraph));
        Assert.True(vm.UndoFragmentCommand.CanExecute(null));
        vm.UndoFragmentCommand.Execute(null);
        Assert.Equal(original, vm.GeneratedText);
    }

    [Fact]
    public async Task AccountRefreshesRevokesExportsAndLogsOutEverywhere()
    {
        var server = new Server();
        using var host = await SignedInHost(server);
        var vm = host.Get<AccountViewModel>();

        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Студент Иванов", vm.FullName);
        Assert.Contains("не подтверждён", vm.EmailStatusText);
        Assert.Equal(2, vm.Sessions.Count);
        Assert.False(vm.RevokeSessionCommand.CanExecute(vm.Sessions.Single(s => s.IsCurrent)));

        var other = vm.Sessions.Single(s => !s.IsCurrent);
        await vm.RevokeSessionCommand.ExecuteAsync(other);
        Assert.Contains(server.Log, l => l.StartsWith("DELETE api/auth/sessions/00000000-0000-0000-0000-000000000002"));

        var path = Path.Combine(TestEnvironment.NewDirectory(), "export.json");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => path;
        await ((AsyncRelayCommand)vm.ExportCommand).ExecuteAsync(null);
        Assert.Contains("s@uni.ru", File.ReadAllText(path));

        var loggedOut = false;
        vm.LogoutRequested += (_, _) => loggedOut = true;
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        await ((AsyncRelayCommand)vm.LogoutEverywhereCommand).ExecuteAsync(null);
        Assert.True(loggedOut);
    }

    [Fact]
    public async Task AsyncCommandRefusesReentranceWhileRunning()
    {
        var gate = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncRelayCommand(async () => { runs++; await gate.Task; });
        var first = command.ExecuteAsync(null);
        Assert.False(command.CanExecute(null));
        await command.ExecuteAsync(null);
        gate.SetResult();
        await first;
        Assert.Equal(1, runs);
        Assert.True(command.CanExecute(null));
    }
}

using System.Net;
using Xunit;
using ZENVEVAN.Core.DTO;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using static ZenveVan.Tests.Desktop.DesktopHost;

namespace ZenveVan.Tests.Desktop;

public class DesktopViewModelTests
{
    /// <summary>Поддельный API: вход. Запросы записываются.</summary>
    private sealed class Server
    {
        public List<string> Log { get; } = [];

        public async Task<HttpResponseMessage> Handle(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            lock (Log) Log.Add($"{request.Method} {path} {System.Text.RegularExpressions.Regex.Unescape(body)}");
            return path switch
            {
                "api/auth/login" => Json(new AuthResponse { Token = "acc", RefreshToken = "ref", UserId = "u1", Email = "s@uni.ru", Expires = DateTime.UtcNow.AddHours(1) }),
                _ => Json(new { code = "not_found" }, HttpStatusCode.NotFound),
            };
        }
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

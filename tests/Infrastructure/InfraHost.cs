/*
 * Builds a ServiceProvider for the infrastructure layer the way the program does. It uses
 * in-memory configuration for the API URL and history retention, a recording error handler,
 * default token pricing, and a primary handler that sends every factory-made HttpClient request to
 * a delegate; with no delegate, every request gets 503.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure;

namespace ZenveVan.Tests.Infrastructure;

/// <summary>
/// Контейнер, собранный как у программы: AddInfrastructure + две службы хоста (IErrorHandler, TokenPricingOptions).
/// Все HTTP-клиенты уходят в <paramref name="server"/> вместо сети.
/// </summary>
internal static class InfraHost
{
    public static ServiceProvider Build(Func<HttpRequestMessage, Task<HttpResponseMessage>>? server = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiServer:BaseUrl"] = "http://127.0.0.1:9",
            ["GenerationHistory:RetentionDays"] = "7",
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IErrorHandler, RecordingErrorHandler>();
        services.AddSingleton(new TokenPricingOptions());
        services.AddInfrastructure(configuration);
        // Default delegate: tests that do not script a server still get a failure response instead
        // of a real connection.
        server ??= _ => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable));
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new FakeServer(server)));
        // Unlike DesktopHost, no ValidateOnBuild is used here, so a registration that cannot be
        // satisfied only fails when it is resolved.
        return services.BuildServiceProvider();
    }

    private sealed class FakeServer(Func<HttpRequestMessage, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => respond(request);
    }

    /// <summary>
    /// Appends each reported exception to Errors, on both the synchronous and the asynchronous
    /// path, instead of showing it.
    /// </summary>
    private sealed class RecordingErrorHandler : IErrorHandler
    {
        public List<Exception> Errors { get; } = [];
        public void Handle(Exception exception, string? context = null) => Errors.Add(exception);
        public Task HandleAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default)
        {
            Errors.Add(exception);
            return Task.CompletedTask;
        }
    }
}

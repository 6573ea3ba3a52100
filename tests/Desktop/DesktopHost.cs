/*
 * Builds a dependency-injection container for tests that is laid out like the desktop app's
 * composition. It points the infrastructure at a configurable base URL and can route every
 * factory-made HttpClient into a delegate. It registers default option objects, swaps the
 * UI-facing interfaces for DispatchProxy doubles from Fakes, and registers every concrete view
 * model found by reflection as a singleton. Tests resolve screens through Get, steer the doubles
 * by putting per-method answers into Fake.Answers, and read Fake.Calls to see what was invoked.
 * ValidateOnBuild makes construction throw if any registration cannot be satisfied.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;

namespace ZenveVan.Tests.Desktop;

/// <summary>
/// Контейнер view models, собранный как CompositionRoot (003): AddInfrastructure, опции, службы 001 и все *ViewModel;
/// интерфейсы, которые реализует WinUI (диалоги, сообщения, оплата), заменены записывающими двойниками.
/// </summary>
public sealed class DesktopHost : IDisposable
{
    /// <summary>
    /// All proxies made in the constructor point at this one instance, and Invoke reads Answers at
    /// call time. So an answer set after a view model was resolved still applies to that view
    /// model's later calls.
    /// </summary>
    public Fakes Fake { get; } = new();
    public ServiceProvider Services { get; }

    /// <summary>
    /// With a delegate installed the base URL only shapes request URIs, because the delegate
    /// replaces the primary handler and answers every request.
    /// </summary>
    public DesktopHost(Func<HttpRequestMessage, Task<HttpResponseMessage>> server) : this("http://127.0.0.1:9", server) { }

    /// <summary>Контейнер, направленный на сервер по адресу <paramref name="baseUrl"/> (заместитель сервера на loopback).</summary>
    public DesktopHost(string baseUrl, Func<HttpRequestMessage, Task<HttpResponseMessage>>? server = null)
    {
        // Only the API base URL is put into configuration for AddInfrastructure.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiServer:BaseUrl"] = baseUrl,
        }).Build();
        var services = new ServiceCollection();
        services.AddInfrastructure(configuration);
        // Without a delegate the default primary handler stays, so requests really go to baseUrl;
        // this is the loopback server case from the summary above.
        if (server is not null)
            services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new FakeServer(server)));
        // The option objects are default-constructed, so tests see each option type's default
        // values.
        services.AddSingleton(new BallotSystemOptions());
        services.AddSingleton(new TokenPricingOptions());
        services.AddSingleton(new FileLimits());
        services.AddSingleton(new ZENVEVAN.Core.Options.AssistantOptions());
        services.AddSingleton(new ZENVEVAN.Core.Options.UiThemeOptions());
        services.AddSingleton(new ZENVEVAN.Core.Options.UpdatesOptions());
        // Each interface gets its own proxy, but they share one Fakes. Calls from all of them land
        // in one list, and an Answers entry keyed by a method name applies to every interface that
        // has a method of that name.
        foreach (var type in new[] { typeof(IMessageBoxService), typeof(IUserNotificationService), typeof(IDialogService), typeof(IClientClipboard),
                     typeof(IDesktopDialogs), typeof(ICompletedWorkDownloads), typeof(IBallotUiService), typeof(ISubscriptionUiService), typeof(IAutoUpdateService) })
            services.AddSingleton(type, Fake.Of(type));
        services.AddSingleton<IErrorHandler, ErrorHandler>();
        services.AddSingleton<SessionBallotBalance>();
        services.AddSingleton<ISubscriptionStateService, SubscriptionStateService>();
        services.AddSingleton<IAssistantSubscriptionUiAccess, AssistantSubscriptionUiAccessService>();
        services.AddSingleton<IPreviewUiService, PreviewUiService>();
        services.AddSingleton<ZENVEVAN.Core.Navigation.AssistantNavigationState>();
        // As singletons, Get returns the same view model instance each time within one host, so
        // state set on a screen is still there when the test resolves it again.
        foreach (var type in ViewModelTypes) services.AddSingleton(type);
        // ValidateScopes makes resolving a scoped service from the root provider throw instead of
        // silently living as long as the container.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    /// <summary>
    /// Non-abstract types from the assembly of GenerationViewModel are kept only if their name ends
    /// in "ViewModel" and they derive from ViewModelBase; failing either check skips the type. The
    /// route test uses the same list to find types by name.
    /// </summary>
    public static IEnumerable<Type> ViewModelTypes => typeof(GenerationViewModel).Assembly.GetTypes()
        .Where(t => !t.IsAbstract && t.Name.EndsWith("ViewModel", StringComparison.Ordinal) && typeof(ViewModelBase).IsAssignableFrom(t));

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose() => Services.Dispose();

    /// <summary>
    /// Helper for server delegates: serialises body as JSON, with status defaulting to 200.
    /// </summary>
    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = JsonContent.Create(body) };

    /// <summary>
    /// Primary handler that never touches the network: each request goes straight to the delegate,
    /// and the cancellation token is not passed on.
    /// </summary>
    private sealed class FakeServer(Func<HttpRequestMessage, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => respond(request);
    }
}

/// <summary>Двойники интерфейсов WinUI: записывают вызовы, отвечают заданным значением или значением по умолчанию.</summary>
public sealed class Fakes
{
    public List<string> Calls { get; } = [];
    public Dictionary<string, Func<object?[], object?>> Answers { get; } = [];

    /// <summary>
    /// The interface is only known at runtime, so the generic DispatchProxy.Create&lt;T,
    /// TProxy&gt;() is fetched by reflection; asking for generic arity 2 and no parameters selects
    /// that overload. The result implements type and is a Proxy, so Owner is set before the
    /// container receives it.
    /// </summary>
    public object Of(Type type)
    {
        var proxy = (Proxy)typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)!
            .MakeGenericMethod(type, typeof(Proxy)).Invoke(null, null)!;
        proxy.Owner = this;
        return proxy;
    }

    public class Proxy : DispatchProxy
    {
        public Fakes Owner { get; set; } = null!;

        /// <summary>
        /// Records the method name under a lock, since view models may call from several threads.
        /// It then looks up an answer by name only, so overloads share one answer, and shapes the
        /// value to the return type. Example: with no answer, Task&lt;bool&gt; yields a completed
        /// task with false and Task&lt;string&gt; one with null; an answer returning new[] { path }
        /// for Task&lt;string[]&gt; becomes Task.FromResult of that array.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            lock (Owner.Calls) Owner.Calls.Add(method!.Name);
            var value = Owner.Answers.TryGetValue(method.Name, out var answer) ? answer(args ?? []) : null;
            var type = method.ReturnType;
            // The answer has already been invoked at this point, so a delegate with side effects
            // still runs for methods that return a plain Task; its value is dropped.
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                // Value-type results without an answer get a default instance. An answer whose
                // value does not fit the inner type makes the reflective FromResult call throw.
                value ??= inner.IsValueType ? Activator.CreateInstance(inner) : null;
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [value]);
            }
            // Synchronous methods return the answer, a default instance for value types, or null
            // for reference types and void.
            return value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }
}

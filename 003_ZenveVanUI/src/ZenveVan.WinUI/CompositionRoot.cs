/*
 * Builds the desktop app's dependency container from a window context and loaded configuration. It
 * registers platform services, option objects bound from configuration sections, infrastructure
 * services and every concrete view model found by reflection. The provider is built with
 * validation, so a missing dependency fails inside Create rather than on first use.
 */
using System.Linq;

using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure;

using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.WinUI.Platform;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace ZenveVan.WinUI;

public static class CompositionRoot
{
    /// <summary>
    /// Esegue il binding e la build della configurazione desktop (boundary applicativo).
    /// </summary>
    public static ServiceProvider Create(WindowContext window, IConfiguration configuration)
    {
        var services = new ServiceCollection();

        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<SessionTransportLifetime>();
        // AddHttpMessageHandler resolves this handler from the container for each client pipeline,
        // so it is transient. A delegating handler instance cannot be shared between pipelines.
        services.AddTransient<SessionCancellationHandler>();
        services.ConfigureHttpClientDefaults(
            builder => builder.AddHttpMessageHandler<SessionCancellationHandler>());

        services.AddLogging(logging => logging.AddProvider(new NativeLogProvider()));

        services.AddInfrastructure(configuration);

        // Binds a configuration section onto a new instance and registers that instance as a
        // singleton, so consumers take the concrete type rather than IOptions<T>. If the section
        // is absent, the object keeps its default-constructed values.
        static void BindOptions<
            T>(
            string section,
            IConfiguration configuration,
            ServiceCollection services) where T : class, new()
        {
            var opt = new T();
            configuration.GetSection(section).Bind(opt);
            services.AddSingleton(opt);
        }

        BindOptions<BallotSystemOptions>("BallotSystem", configuration, services);
        BindOptions<TokenPricingOptions>("TokenPricing", configuration, services);
        BindOptions<FileLimits>("FileLimits", configuration, services);
        BindOptions<ZENVEVAN.Core.Options.AssistantOptions>("Assistant", configuration, services);
        BindOptions<ZENVEVAN.Core.Options.UiThemeOptions>("UiTheme", configuration, services);
        BindOptions<ZENVEVAN.Core.Options.UpdatesOptions>("Updates", configuration, services);

        services.AddSingleton(window);
        services.AddSingleton<NativeThemeService>();
        services.AddSingleton<NativeStartupDialogs>();
        services.AddSingleton<NativeMessages>();
        // Both interfaces resolve the one NativeMessages singleton, so they share a single
        // instance.
        services.AddSingleton<IMessageBoxService>(
            serviceProvider => serviceProvider.GetRequiredService<NativeMessages>());
        services.AddSingleton<IUserNotificationService>(
            serviceProvider => serviceProvider.GetRequiredService<NativeMessages>());
        services.AddSingleton<IDialogService, NativeFileDialogs>();
        services.AddSingleton<ZenveVan.Desktop.Services.IClientClipboard, NativeClipboard>();
        services.AddSingleton<ZenveVan.Desktop.Services.IDesktopDialogs, NativeProductDialogs>();
        // The downloads path is read when this service is first resolved, not when Create runs.
        services.AddSingleton<ZenveVan.Desktop.Services.ICompletedWorkDownloads>(
            _ => new CompletedWorkDownloads(NativeKnownFolders.DownloadsPath));
        services.AddSingleton<IErrorHandler, ErrorHandler>();
        services.AddSingleton<SessionBallotBalance>();
        services.AddSingleton<IBallotUiService, BallotUiService>();
        services.AddSingleton<ISubscriptionStateService, SubscriptionStateService>();
        services.AddSingleton<ZENVEVAN.Core.Interfaces.IAssistantSubscriptionUiAccess, AssistantSubscriptionUiAccessService>();
        services.AddSingleton<ISubscriptionUiService, SubscriptionUiService>();
        services.AddSingleton<IPreviewUiService, PreviewUiService>();
        services.AddSingleton<IAutoUpdateService, AutoUpdateService>();
        services.AddSingleton<ZENVEVAN.Core.Navigation.AssistantNavigationState>();
        // Registers each non-abstract type from the assembly holding GenerationViewModel whose
        // name ends in "ViewModel" and that derives from ViewModelBase. Each is registered as a
        // singleton of its own type, so its state lasts for the provider's lifetime.
        foreach (var item in typeof(GenerationViewModel).Assembly.GetTypes()
            .Where(
                t => !t.IsAbstract && t.Name.EndsWith("ViewModel", System.StringComparison.Ordinal)
                && typeof(ViewModelBase).IsAssignableFrom(t)))
        {
            services.AddSingleton(item);
        }

        // ValidateOnBuild makes unresolvable registrations throw here. ValidateScopes makes
        // resolving scoped services from the root provider throw.
        return services.BuildServiceProvider(
            new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }
}

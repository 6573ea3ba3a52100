/*
 * Registers the infrastructure layer in the dependency-injection container by binding option
 * objects from named configuration sections, configuring two HTTP clients and mapping core
 * interfaces to their implementations. Some sections (ApiServer, YandexOAuth, Legal) are bound
 * once, during registration, and kept as fixed instances. Other sections are bound on first
 * resolve or exposed through IOptions. Several concrete singletons are also exposed under extra
 * interfaces through forwarding factories, so every interface resolves to the same shared
 * instance. The collection is returned so calls can be chained.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Services;
using ZENVEVAN.Infrastructure.Moderation;
using ZENVEVAN.Infrastructure.Export;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using QuestPDF.Infrastructure;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
namespace ZENVEVAN.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Sets the QuestPDF license as a process-wide static setting here, before any export
        // service can render a PDF.
        QuestPDF.Settings.License = LicenseType.Professional;
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(configuration);
        services.AddLogging();

        // Bound now rather than on resolve, so the HTTP client factories below read exactly these
        // values.
        var apiServerOptions = new ApiServerOptions();
        configuration.GetSection("ApiServer").Bind(apiServerOptions);
        services.AddSingleton(apiServerOptions);
        // The plain instance and the IOptions wrapper share one object, so consumers of either
        // form see identical settings.
        services.AddSingleton<IOptions<ApiServerOptions>>(_ => Options.Create(apiServerOptions));

        var yandexOptions = new YandexOAuthClientOptions();
        configuration.GetSection("YandexOAuth").Bind(yandexOptions);
        services.AddSingleton(yandexOptions);

        // Handlers used with AddHttpMessageHandler must be registered, and transient, so the
        // client factory can build a fresh one for each handler pipeline.
        services.AddTransient<Services.AuthHeaderHandler>();

        services.AddTransient<ZENVEVAN.Infrastructure.Http.TransientHttpRetryHandler>();
        // Named client for auth flows that must NOT carry a Bearer token.
        // Same base URL, no auth header.
        services.AddHttpClient("AuthAnonymous", (sp, client) =>
        {
            var opts = sp.GetRequiredService<ApiServerOptions>();
            client.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }).AddHttpMessageHandler<ZENVEVAN.Infrastructure.Http.TransientHttpRetryHandler>();

        // Same base address and Accept header as AuthAnonymous, but with the auth handler in
        // front.
        services.AddHttpClient("ApiClient", (sp, client) =>
        {
            var opts = sp.GetRequiredService<ApiServerOptions>();
            client.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        })
        .AddHttpMessageHandler<AuthHeaderHandler>()
        .AddHttpMessageHandler<ZENVEVAN.Infrastructure.Http.TransientHttpRetryHandler>();

        // A single HttpClient from the ApiClient pipeline is created on first resolve and shared
        // by every service that injects HttpClient directly.
        services.AddSingleton(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("ApiClient"));
        services.AddSingleton<ISafeLauncherService, Services.SafeLauncherService>();

        // The concrete type is registered first so the interface below can forward to it, and both
        // resolve to one instance.
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.RealAuthenticationService>();
        services.AddSingleton<IAuthenticationService>(sp => sp.GetRequiredService<ZENVEVAN.Infrastructure.Services.RealAuthenticationService>());

        services.AddSingleton<IGenerationCoordinator, ApiGenerationService>();
        services.AddSingleton<IBallotService, ApiBallotService>();
        services.AddSingleton<IPaymentService, ApiPaymentService>();
        services.AddSingleton<ISubscriptionClient, ApiSubscriptionService>();
        services.AddSingleton<ITeacherRepository, ApiTeacherService>();
        services.AddSingleton<IWorkTypeRepository, ApiWorkTypeService>();
        // One ApiHistoryService instance backs the concrete type and all three history interfaces
        // that follow, so reads and writes share the same state.
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.ApiHistoryService>();
        services.AddSingleton<IHistoryReadRepository>(sp => sp.GetRequiredService<ZENVEVAN.Infrastructure.Services.ApiHistoryService>());
        services.AddSingleton<IHistoryWriteRepository>(sp => sp.GetRequiredService<ZENVEVAN.Infrastructure.Services.ApiHistoryService>());
        services.AddSingleton<IHistoryRepository>(sp => sp.GetRequiredService<ZENVEVAN.Infrastructure.Services.ApiHistoryService>());
        services.Configure<ZENVEVAN.Core.Options.GenerationHistoryOptions>(configuration.GetSection("GenerationHistory"));
        // A plain GenerationHistoryOptions is bound from the same section on first resolve. It is
        // a separate object from the IOptions value configured above, though it holds the same
        // values.
        services.AddSingleton(sp =>
        {
            var opts = new ZENVEVAN.Core.Options.GenerationHistoryOptions();
            configuration.GetSection("GenerationHistory").Bind(opts);
            return opts;
        });
        services.AddSingleton<IHistoryExportService, HistoryExportService>();
        services.AddSingleton<IHistoryBulkExportService, HistoryBulkExportService>();
        services.AddSingleton<IHistoryLocalCacheCleanup, HistoryLocalCacheCleanup>();
        services.AddSingleton<IGenerationPresetStore, GenerationPresetStore>();
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.IUserNotificationHubClient, ZENVEVAN.Infrastructure.Services.UserNotificationHubClient>();

        services.AddSingleton<IGenerationExportCoordinator, GenerationExportCoordinator>();

        // Secure credential storage.
        services.AddSingleton<ISecureCredentialStore, SecureCredentialStore>();

        // Product analytics: foundation + typed tracker facade.
        services.AddSingleton<IProductAnalyticsService, ProductAnalyticsService>();
        services.AddSingleton<IProductAnalyticsTracker, ProductAnalyticsTracker>();

        // First-run onboarding. Registered before CampaignChoiceService.
        services.AddSingleton<IOnboardingService, OnboardingService>();

        // Campaign-choice service.
        services.AddSingleton<ICampaignChoiceService, CampaignChoiceService>();

        // Self-serve account lifecycle.
        services.AddSingleton<IAccountLifecycleClient, AccountLifecycleClient>();

        // AI Assistant.
        services.Configure<AssistantOptions>(configuration.GetSection("Assistant"));
        // The Assistant section is likewise exposed both through IOptions and as a plain singleton
        // bound on first resolve.
        services.AddSingleton(sp =>
        {
            var o = new AssistantOptions();
            configuration.GetSection("Assistant").Bind(o);
            return o;
        });
        services.AddSingleton<IAssistantApiClient, AssistantApiClient>();
        services.AddSingleton<IAssistantFeatureSyncService, AssistantFeatureSyncService>();
        services.AddSingleton<IAssistantWorkflowOrchestrator, AssistantWorkflowOrchestrator>();
        services.AddSingleton<IKnowledgeApiClient, KnowledgeApiClient>();
        services.AddSingleton<IMentorApiClient, MentorApiClient>();
        services.AddSingleton<ICurrentUserAccessor, CurrentUserAccessor>();

        // Workflow orchestrator.
        services.AddSingleton<IWorkflowOrchestrator, WorkflowOrchestrator>();

        // Network availability.
        services.AddSingleton<IAppNetworkState, AppNetworkState>();

        // Title page: template resolution and render.
        services.AddSingleton<ITitlePageTemplateResolver, TitlePageTemplateResolver>();
        services.AddSingleton<ITitlePageService, TitlePageService>();

        // The format-specific exporters are registered by concrete type, so they can be injected
        // directly alongside the IExportService registration.
        services.AddSingleton<IDocumentGenerator, ZENVEVAN.Infrastructure.Export.DocumentService>();
        services.AddSingleton<DocxExportService>();
        services.AddSingleton<PdfExportService>();
        services.AddSingleton<MarkdownExportService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<PdfService>(); // Not in interface, used directly
        services.AddSingleton<ITemplateService, ZENVEVAN.Infrastructure.AI.PromptTemplateService>();
        services.AddSingleton<IFileParser, ZENVEVAN.Infrastructure.FileParsing.FileParserService>();
        services.AddSingleton<ILocalDocumentAttachService, ZENVEVAN.Infrastructure.Documents.LocalDocumentAttachService>();
        services.AddSingleton<IPreviewService, ZENVEVAN.Infrastructure.Services.PreviewService>();
        services.AddSingleton<IUniversityRequirementsService, UniversityRequirementsService>();
        services.AddSingleton<ITempFileManager, TempFileManager>();
        // AiModelsOptions is available only through IOptions; no plain instance is registered for
        // it.
        services.Configure<ZENVEVAN.Core.Models.AiModelsOptions>(configuration.GetSection("AiModels"));
        services.AddSingleton<IAiModelCatalog, ZENVEVAN.Core.Services.AiModelCatalog>();
        services.AddSingleton<ITokenCostCalculator, ZENVEVAN.Infrastructure.Services.TokenCostCalculator>();
        services.AddSingleton<IGenerationRequestValidator, ZENVEVAN.Infrastructure.Services.GenerationRequestValidator>();
        services.AddSingleton<IUserFileManager, UserFileManager>();
        services.AddSingleton<IHistoryTagsStore, HistoryTagsStore>();
        services.AddSingleton<ISettingsPersistence, SettingsPersistence>();

        // Legal & policy acceptance.
        var legalUrlsOptions = new ZENVEVAN.Core.Options.LegalUrlsOptions();
        // Legal URLs are bound once during registration, and that single instance is shared by the
        // browser and consent services.
        configuration.GetSection("Legal").Bind(legalUrlsOptions);
        services.AddSingleton(legalUrlsOptions);
        services.AddSingleton<ILegalDocumentBrowser, ZENVEVAN.Infrastructure.Services.LegalDocumentBrowser>();
        services.AddSingleton<ILegalConsentService, ZENVEVAN.Infrastructure.Services.LegalConsentService>();

        // Ballot-balance refresh signal.
        services.AddSingleton<IBallotBalanceRefreshSignal, ZENVEVAN.Infrastructure.Services.BallotBalanceRefreshSignal>();

        // In-app toast notifications.
        services.AddSingleton<IInAppToastService, ZENVEVAN.Infrastructure.Services.InAppToastService>();

        // Moderator notification workers.
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.ModeratorGrantNotificationWorker>();
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.ModeratorReplyNotificationWorker>();
        services.AddSingleton<ZENVEVAN.Infrastructure.Services.ClientSessionNotifications>();
        // The tracker interface forwards to the reply worker, so the worker singleton also serves
        // as the tracker, and both share its state.
        services.AddSingleton<IModerationReplyNotificationTracker>(sp =>
            sp.GetRequiredService<ZENVEVAN.Infrastructure.Services.ModeratorReplyNotificationWorker>());

        // Moderation services
        services.AddSingleton<ILocalDictionaryStore, LocalDictionaryStore>();
        services.AddSingleton<IClientFingerprintService, ClientFingerprintService>();
        services.AddSingleton<ISuggestionSubmitClient, SuggestionSubmitClient>();
        services.AddSingleton<ISuggestionSyncService, SuggestionSyncService>();
        // This worker is registered only by its concrete type, so it is resolved by that type.
        services.AddSingleton<SuggestionSyncBackgroundWorker>();
        services.Configure<ModerationOptions>(configuration.GetSection("Moderation"));
        services.AddSingleton<IModerationApiClient, ModerationApiClient>();

        // Клиенты, которые конструкторы view model получают напрямую.
        services.AddSingleton<SourceLibraryClient>();
        services.AddSingleton<IPreSubmissionClient, PreSubmissionClient>();
        services.AddSingleton<IGenerationReviewClient, GenerationReviewClient>();
        services.AddSingleton<ZENVEVAN.Infrastructure.FileParsing.GenerationAttachmentReader>();

        // Цены пакетов баллов.
        services.Configure<ZENVEVAN.Core.Models.BallotSystemOptions>(configuration.GetSection("BallotSystem"));
        // Ballot package pricing depends on BallotSystemOptions, which is configured just above.
        services.AddSingleton<ZENVEVAN.Core.Security.IBallotPackagePricingService, ZENVEVAN.Core.Security.BallotPackagePricingService>();
        // The concrete pricing type is obtained by casting the interface instance, so both resolve
        // to one object. The cast throws InvalidCastException if the interface registration maps
        // to another type.
        services.AddSingleton(sp => (ZENVEVAN.Core.Security.BallotPackagePricingService)sp.GetRequiredService<ZENVEVAN.Core.Security.IBallotPackagePricingService>());

        // Returning the same collection lets the host chain further registrations.
        return services;
    }
}

/*
 * Maps each navigation route to a view model type, a title and an icon string, and builds the
 * WinUI page for a route by resolving that view model from the service provider and pairing it
 * with the other services the page needs. Create chooses the page by the runtime type of the
 * resolved model rather than by the route, so routes sharing a view model type get the same kind
 * of page. Settings is the only route handled before any model is resolved, in both Create and
 * ActivateAsync. ActivateAsync is the companion call that loads or refreshes the model for a
 * route. The history-restore callback and the recent-operations dialog capture the window's
 * session generation before awaiting and check it afterwards, so results arriving after the window
 * closes or the session changes are dropped.
 */
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Desktop.ViewModels.Assistant;
using Microsoft.UI.Xaml;
using Microsoft.Extensions.DependencyInjection;
using ZENVEVAN.Core.Navigation;

namespace ZenveVan.WinUI.Views;

/// <summary>Screen container for the native visual system.</summary>
public sealed class PageRegistry
{
    /// <summary>
    /// Every view model and page dependency comes from here; Create and ActivateAsync each call
    /// Model separately, so they act on the same instance only if the type is registered with a
    /// shared lifetime.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Action<ZENVEVAN.Core.Navigation.AppRoute> _navigate;
    private readonly Func<Task> _endSession;

    public PageRegistry(IServiceProvider services, Action<ZENVEVAN.Core.Navigation.AppRoute> navigate, Func<Task>? endSession = null)
    {
        _services = services;
        _navigate = navigate;
        // A missing endSession becomes a completed no-op task, so AccountPage always gets a
        // callable delegate.
        _endSession = endSession ?? (() => Task.CompletedTask);
    }

    /// <summary>
    /// Model reads this table with the indexer, so a route absent from it throws
    /// KeyNotFoundException. Two types serve two routes each: PresentationWizardViewModel backs
    /// Presentation and Plus, and AccountViewModel backs Settings and Account.
    /// </summary>
    public static readonly IReadOnlyDictionary<AppRoute, (Type ViewModel, string Title, string Icon)> Routes =
        new Dictionary<AppRoute, (Type ViewModel, string Title, string Icon)>
        {
            [AppRoute.Home] = (typeof(HomeViewModel), "Главная", "\uE80F"),
            [AppRoute.Generation] = (typeof(GenerationViewModel), "Новая работа", "\uE8A5"),
            [AppRoute.Solve] = (typeof(SolveViewModel), "Solve", "\uE8EF"),
            [AppRoute.PreSubmission] = (typeof(PreSubmissionViewModel), "Проверка", "\uE73E"),
            [AppRoute.Analysis] = (typeof(DocumentAnalysisViewModel), "Анализ документов", "\uE8A5"),
            [AppRoute.Defense] = (typeof(DefensePrepViewModel), "Подготовка к защите", "\uE7BA"),
            [AppRoute.Exam] = (typeof(ExamHubViewModel), "Экзамены", "\uE82D"),
            [AppRoute.SolveAssistant] = (typeof(PracticeWizardViewModel), "Практика", "\uE821"),
            [AppRoute.Presentation] = (typeof(PresentationWizardViewModel), "Презентации", "\uE7F4"),
            [AppRoute.Plus] = (typeof(PresentationWizardViewModel), "PLUS", "\uE735"),
            [AppRoute.Resume] = (typeof(ResumeViewModel), "Резюме", "\uE77F"),
            [AppRoute.Interview] = (typeof(InterviewViewModel), "Собеседования", "\uE8F2"),
            [AppRoute.Knowledge] = (typeof(KnowledgeBaseViewModel), "База знаний", "\uE82D"),
            [AppRoute.Sources] = (typeof(SourceLibraryViewModel), "Источники", "\uE736"),
            [AppRoute.Settings] = (typeof(AccountViewModel), "Настройки", "\uE713"),
            [AppRoute.Chat] = (typeof(MentorChatViewModel), "AI-наставник", "\uE8F2"),
            [AppRoute.History] = (typeof(HistoryHubViewModel), "История", "\uE81C"),
            [AppRoute.Ballot] = (typeof(BallotViewModel), "Баллы и подписки", "\uE8C7"),
            [AppRoute.Account] = (typeof(AccountViewModel), "Аккаунт", "\uE77B"),
            [AppRoute.Support] = (typeof(ModerationContactViewModel), "Поддержка", "\uE8F2"),
            [AppRoute.Moderation] = (typeof(DictionariesManagementViewModel), "Справочники", "\uE8F1")
        };

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when the mapped type is not registered,
    /// so an unregistered view model fails here rather than later.
    /// </summary>
    public object Model(AppRoute route) => _services.GetRequiredService(Routes[route].ViewModel);

    public FrameworkElement Create(AppRoute route)
    {
        // Settings maps to AccountViewModel in the table, so without this early return it would
        // fall into the AccountViewModel branch and produce an AccountPage.
        if (route == AppRoute.Settings)
        {
            return new SettingsPage(
                _services.GetRequiredService<ZenveVan.WinUI.Platform.NativeThemeService>(),
                _services.GetRequiredService<ZENVEVAN.Core.Interfaces.ISettingsPersistence>(),
                _services.GetRequiredService<ZENVEVAN.Core.Interfaces.IAutoUpdateService>());
        }

        // Each branch below returns, so the first matching type test decides the page.
        var model = Model(route);
        if (model is SourceLibraryViewModel sources)
        {
            return new SourceLibraryPage(sources, _services.GetRequiredService<ZENVEVAN.Core.Interfaces.IDialogService>());
        }
        if (model is SolveViewModel solve)
        {
            return new SolvePage(solve, _services.GetRequiredService<ZENVEVAN.Core.Interfaces.IDialogService>(), _services.GetRequiredService<ZENVEVAN.Core.Interfaces.ILocalDocumentAttachService>());
        }
        if (model is PreSubmissionViewModel preSubmission)
        {
            return new PreSubmissionPage(preSubmission);
        }
        if (model is ExamHubViewModel exam)
        {
            return new ExamPage(exam);
        }
        if (model is InterviewViewModel interview)
        {
            return new InterviewPage(interview);
        }
        if (model is PracticeWizardViewModel practice)
        {
            return new PracticePage(practice);
        }
        if (model is DefensePrepViewModel defense)
        {
            return new DefensePage(defense);
        }
        if (model is KnowledgeBaseViewModel knowledge)
        {
            return new KnowledgePage(knowledge);
        }
        if (model is ResumeViewModel resume)
        {
            return new ResumePage(resume);
        }
        if (model is DocumentAnalysisViewModel analysis)
        {
            return new AnalysisPage(analysis);
        }
        if (model is MentorChatViewModel chat)
        {
            return new MentorPage(chat);
        }
        if (model is GenerationViewModel generation)
        {
            // The page gets a callback that opens the Ballot route and the recent-operations
            // dialog method below.
            return new GenerationPage(
                generation,
                _services.GetRequiredService<FileManagementViewModel>(),
                () => _navigate(AppRoute.Ballot),
                _services.GetRequiredService<ZENVEVAN.Infrastructure.Services.SourceLibraryClient>(),
                ShowRecentGenerationAsync);
        }
        if (model is HomeViewModel home)
        {
            // HomePage receives the raw navigate delegate, so it can open any route.
            return new HomePage(
                home,
                _services.GetRequiredService<SubscriptionViewModel>(),
                _services.GetRequiredService<BallotViewModel>(),
                _navigate);
        }
        if (model is PresentationWizardViewModel wizard)
        {
            // The same wizard backs Презентации and in-place Plus; the route supplies its lifecycle.
            wizard.Composer.IsPlus = route == AppRoute.Plus;
            return new PresentationPage(wizard, _services.GetRequiredService<ZENVEVAN.Infrastructure.Services.IAssistantWorkflowOrchestrator>());
        }
        if (model is HistoryHubViewModel history)
        {
            return new HistoryPage(
                history,
                async entry =>
                {
                    // The session generation is captured before any await; comparing it after each
                    // await shows whether the window started closing or a new session began
                    // meanwhile.
                    var window = _services.GetRequiredService<ZenveVan.WinUI.Platform.WindowContext>();
                    var session = window.SessionGeneration;
                    try
                    {
                        // The fetch is cancelled after 20 seconds; the resulting exception lands
                        // in the catch below, which shows a warning if the session is still
                        // current.
                        using var restoreDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                        var repository = _services.GetRequiredService<ZENVEVAN.Core.Interfaces.IHistoryReadRepository>();
                        var detail = await repository.GetByIdAsync(entry.Id, restoreDeadline.Token);
                        // A record that no longer exists returns silently with no warning, as does
                        // a result that arrives after the window closed or the session changed.
                        if (detail is null || window.IsClosing || session != window.SessionGeneration)
                        {
                            return;
                        }
                        // From here on, all fields come from the freshly loaded record, not from
                        // the list row that was clicked.
                        entry = detail;
                        var vm = _services.GetRequiredService<GenerationViewModel>();
                        // Waits for the generation model's own initialization to finish, so the
                        // assignments below happen after it rather than alongside it.
                        await vm.InitializationTask;
                        vm.SelectedWorkType = entry.WorkType;
                        vm.Theme = entry.Theme;
                        vm.Discipline = entry.Discipline;
                        vm.StudentFullName = entry.StudentName;
                        vm.IncludeTopicOnTitlePage = entry.IncludeTopicOnTitlePage;
                        if (entry.GenerationTier is { } tier)
                        {
                            // If the saved tier is not among the offered tiers, FirstOrDefault
                            // returns null and the current selection is kept; for example, a
                            // record saved with a tier that is no longer listed leaves the
                            // selector unchanged.
                            vm.SelectedGenerationTier = vm.GenerationTiers.FirstOrDefault(x => x.Tier == tier) ?? vm.SelectedGenerationTier;
                        }
                        // The session is checked again because the initialization await above may
                        // have outlasted the window or the session.
                        if (!window.IsClosing && session == window.SessionGeneration)
                        {
                            _navigate(AppRoute.Generation);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, including the 20-second timeout, warns the user only while
                        // the same window session is still active.
                        if (!window.IsClosing && session == window.SessionGeneration)
                        {
                            window.Notify("Не удалось загрузить параметры работы. Проверьте подключение и срок хранения.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                        }
                    }
                },
                _services.GetRequiredService<ZENVEVAN.Core.Interfaces.IHistoryReadRepository>(),
                _services.GetRequiredService<ZENVEVAN.Core.Options.GenerationHistoryOptions>().RetentionDays);
        }
        if (model is BallotViewModel balance)
        {
            return new BallotPage(balance, _services.GetRequiredService<SubscriptionViewModel>());
        }
        if (model is DictionariesManagementViewModel moderation)
        {
            return new DictionariesPage(moderation);
        }
        if (model is ModerationContactViewModel support)
        {
            return new SupportPage(support);
        }
        // Only the Account route reaches this branch, because Settings returns at the top.
        if (model is AccountViewModel account)
        {
            return new AccountPage(
                account,
                _endSession,
                _services.GetRequiredService<ZenveVan.WinUI.Platform.NativeThemeService>(),
                _services.GetRequiredService<BallotViewModel>());
        }
        // Reached when the resolved model matches none of the type tests above.
        throw new InvalidOperationException($"No native page registered for {route}.");
    }

    /// <summary>
    /// Supplied to GenerationPage as a callback; root only provides the XamlRoot that the dialog
    /// must be attached to.
    /// </summary>
    private async Task ShowRecentGenerationAsync(FrameworkElement root)
    {
        var window = _services.GetRequiredService<ZenveVan.WinUI.Platform.WindowContext>();
        var session = window.SessionGeneration;
        try
        {
            // The recent list exists only when the registered orchestrator also implements the
            // reader interface; otherwise the method returns without showing anything.
            if (_services.GetRequiredService<ZENVEVAN.Core.Interfaces.IWorkflowOrchestrator>() is not ZENVEVAN.Core.Interfaces.IGenerationOperationReader recentReader)
            {
                return;
            }
            // Called with the default token, so this request has no deadline of its own.
            var operations = await recentReader.GetRecentOperationsAsync(default);
            // A null XamlRoot means the element is no longer in a live visual tree, so there is
            // nothing to attach a dialog to.
            if (window.IsClosing || window.SessionGeneration != session || root.XamlRoot is null)
            {
                return;
            }
            var list = FluentControls.Stack();
            // Each operation is one line of text followed by its warnings, shown smaller as
            // secondary text.
            foreach (var operation in operations)
            {
                list.Children.Add(ZalsaliaDesign.Text(ZENVEVAN.Core.Services.GenerationOperationLabels.Describe(operation), 14));
                foreach (var warning in operation.Warnings)
                {
                    list.Children.Add(ZalsaliaDesign.Text(warning, 13, secondary: true));
                }
            }
            // An explicit message stands in for an empty list, so an empty dialog is not confused
            // with a failed load.
            if (operations.Length == 0)
            {
                list.Children.Add(ZalsaliaDesign.Text("Недавних операций нет.", 14));
            }
            // ContentDialog hides a button whose text is empty, so "Открыть историю" appears only
            // when at least one operation has a HistoryId.
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "Последние операции генерации",
                Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { MaxHeight = 420, Content = list },
                PrimaryButtonText = operations.Any(x => x.HistoryId.HasValue) ? "Открыть историю" : "",
                CloseButtonText = "Закрыть"
            };
            // Navigation to History happens only on the primary button and only if the session did
            // not change while the dialog was open.
            if (await window.ShowDialogAsync(dialog) == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary
                && session == window.SessionGeneration)
            {
                _navigate(AppRoute.History);
            }
        }
        catch (OperationCanceledException) when (window.IsClosing || session != window.SessionGeneration) { return; }
        catch (Exception)
        {
            // Do not imply recent jobs are absent when the operator endpoint is unavailable.
            if (session == window.SessionGeneration)
            {
                // A cancellation while the session is still current falls through to this handler
                // and also shows the warning; only cancellations after closing or a session change
                // are swallowed silently.
                window.Notify("Не удалось загрузить статусы. Проверьте связь или откройте историю работ.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
            }
        }
    }

    /// <summary>
    /// Runs when a route is shown. Models with no branch here, such as the generation, solve,
    /// pre-submission, exam, interview and analysis models, are only resolved and not refreshed.
    /// </summary>
    public async Task ActivateAsync(AppRoute route)
    {
        if (route == AppRoute.Settings)
        {
            return;
        }
        var model = Model(route);
        if (model is SourceLibraryViewModel sourcesModel)
        {
            await sourcesModel.InitializeAsync();
        }
        else if (model is HomeViewModel home)
        {
            // The three refreshes run concurrently; if any of them fails, WhenAll faults after all
            // have finished.
            await Task.WhenAll(
                home.RefreshAsync(),
                _services.GetRequiredService<ZenveVan.Desktop.Services.SessionBallotBalance>().PollAsync(),
                _services.GetRequiredService<BallotViewModel>().RefreshBalanceAsync());
        }
        else if (model is DefensePrepViewModel defense)
        {
            await defense.OnNavigatedToAsync();
        }
        else if (model is PracticeWizardViewModel practice)
        {
            await practice.InitializeFromSettingsAsync();
        }
        else if (model is ResumeViewModel resume)
        {
            await resume.InitializeFromSettingsAsync();
        }
        else if (model is HistoryHubViewModel history)
        {
            await history.InitializeAsync();
        }
        else if (model is KnowledgeBaseViewModel knowledge)
        {
            await knowledge.InitializeAsync();
        }
        else if (model is MentorChatViewModel chat)
        {
            await chat.InitializeAsync();
        }
        else if (model is DictionariesManagementViewModel moderation)
        {
            await moderation.RefreshAsync();
        }
        else if (model is BallotViewModel balance)
        {
            await balance.RefreshBalanceAsync();
        }
        else if (model is AccountViewModel account)
        {
            // Refreshes the account and the ballot balance together, since AccountPage also
            // receives the BallotViewModel.
            await Task.WhenAll(account.RefreshCommand.ExecuteAsync(null), _services.GetRequiredService<BallotViewModel>().RefreshBalanceAsync());
        }
        else if (model is ModerationContactViewModel support)
        {
            // The cast exposes an awaitable ExecuteAsync; it throws InvalidCastException if the
            // command is any other implementation.
            await ((ZenveVan.Desktop.Helpers.AsyncRelayCommand)support.RefreshHistoryCommand).ExecuteAsync(null);
        }
        else if (model is PresentationWizardViewModel wizard)
        {
            // Reapplies the Plus flag on every activation, because the same wizard may last have
            // been configured for the other route.
            wizard.Composer.IsPlus = route == AppRoute.Plus;
        }
    }
}

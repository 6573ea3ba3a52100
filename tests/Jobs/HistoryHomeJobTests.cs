/*
 * End-to-end tests drive the desktop view models against a shared server fixture, covering the
 * works history, the assistant-session history and the home page. Each test signs in a host and
 * builds its state through the same commands a user would press. WithWorkAsync credits points and
 * generates one or more works through GenerationViewModel. HistoryAsync activates the history hub
 * so its WorksHistory and AssistantHistory lists are loaded before they are read. Dialogs are
 * scripted through host.Fake.Answers, keyed by method name, before the command that raises them
 * runs, and each test disposes its own host with a using declaration.
 */
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>История работ, учебные инструменты в истории и главная через view models программы и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class HistoryHomeJobTests(StandInFixture server)
{
    /// <summary>Работа, созданная самой программой: форма «Новая работа» → генерация на заместителе (баллы начислены тестовым вызовом).</summary>
    private async Task<(DesktopHost Host, string Email, GenerationViewModel Generation)> WithWorkAsync(params string[] themes)
    {
        // The 100 points give the new account a balance to pay for each generation below.
        var (host, email) = await server.SignedInAsync();
        await server.CreditAsync(email, 100);
        var vm = host.Get<GenerationViewModel>();
        // The form is filled only after InitializationTask completes, because the tier, volume and
        // teacher lists queried below are read from the initialized view model.
        await vm.InitializationTask;
        vm.SelectedWorkType = "Реферат";
        vm.Discipline = "Экономика";
        vm.StudentFullName = "Иванов Иван";
        vm.SelectedGenerationTier = vm.GenerationTiers.First(t => t.Tier == GenerationTier.High);
        vm.SelectedVolume = vm.GenerationVolumes.First(v => v.Pages == 5);
        vm.IncludeTopicOnTitlePage = false;
        // The search text narrows TeachersView, and Assert.Single fails the setup unless exactly
        // one teacher matches; that match becomes the selected teacher.
        vm.TeacherSearchText = "Петрова";
        vm.SelectedTeacher = Assert.Single(vm.TeachersView);
        // With no themes, DefaultIfEmpty yields one work with the default theme. Each supplied
        // theme is generated in turn on the same view model, so passing two themes leaves two
        // history entries.
        foreach (var theme in themes.DefaultIfEmpty("Развитие экономики региона"))
        {
            vm.Theme = theme;
            await Run(vm.GenerateCommand);
            // A ResultHistoryId above zero means the generation saved a history entry.
            // GenerationStatus is passed as the failure message, so a failed run reports its own
            // status.
            Assert.True(vm.ResultHistoryId > 0, vm.GenerationStatus);
        }
        return (host, email, vm);
    }


    /// <summary>
    /// Resolves the hub and runs the same initialization the page registry performs on activation,
    /// so both history lists are loaded when the caller reads them.
    /// </summary>
    private static async Task<HistoryHubViewModel> HistoryAsync(DesktopHost host)
    {
        var hub = host.Get<HistoryHubViewModel>();
        await hub.InitializeAsync(); // PageRegistry.ActivateAsync(History)
        return hub;
    }

    [Fact]
    public async Task GeneratedWorkAppearsInHistoryWithTierWarningBillingAndText()
    {
        var (host, _, generation) = await WithWorkAsync();
        using var _h = host;
        var warnings = new List<string>();
        // The warning hook is installed before the hub loads. The first entry is selected during
        // loading, and selecting it raises the warning, so a hook added later would miss it.
        host.Fake.Answers["ShowWarning"] = a => { warnings.Add((string)a[0]!); return null; };

        var works = (await HistoryAsync(host)).WorksHistory;

        var item = Assert.Single(works.HistoryEntries);
        // After loading, the single entry is already selected without any explicit selection step.
        Assert.Same(item, works.SelectedEntry);
        Assert.Equal(generation.ResultHistoryId, item.Entry.Id);
        Assert.Equal(("Реферат", "Развитие экономики региона", "Экономика"), (item.Entry.WorkType, item.Entry.Theme, item.Entry.Discipline));
        Assert.Equal("Максимум", item.TierLabel);
        Assert.True(item.Entry.BillingSettled);
        Assert.StartsWith("До ", item.ExpiresAtLabel);
        Assert.Contains(warnings, w => w.Contains("объём меньше запрошенного")); // предупреждение записи при выборе
        Assert.Null(works.StatusMessage);
        // «Открыть работу»: страница дочитывает запись через GetByIdAsync и показывает её текст
        var detail = await host.Get<IHistoryReadRepository>().GetByIdAsync(item.Entry.Id);
        Assert.Equal(generation.GeneratedText, detail!.GeneratedText);
        Assert.True(GenerationHistoryListItem.FromEntry(detail, 7).CanDownload);
    }

    [Fact]
    public async Task SearchTagsAndTagFilterNarrowTheList()
    {
        // Two works with different themes give the search and the tag filter something to exclude.
        var (host, _, _) = await WithWorkAsync("Развитие экономики региона", "Логистика малого бизнеса");
        using var _h = host;
        var works = (await HistoryAsync(host)).WorksHistory;
        Assert.Equal(2, works.FilteredEntries.Count);

        // A lowercase query matches a theme that starts with a capital letter, so the search
        // ignores case.
        works.SearchQuery = "логистика";
        Assert.Equal("Логистика малого бизнеса", Assert.IsType<GenerationHistoryListItem>(Assert.Single(works.FilteredEntries)).Entry.Theme);
        // Clearing the query restores both entries, so the tag steps below start from a list of
        // two.
        works.SearchQuery = "";

        var economy = works.HistoryEntries.Single(i => i.Entry.Theme.StartsWith("Развитие"));
        works.SelectedEntry = economy;
        Assert.False(works.AddTagCommand.CanExecute(null)); // пустая метка не добавляется
        // The leading '#' is dropped when the tag is stored, and the input box is emptied after
        // adding.
        works.NewTagText = "#сдать-в-мае";
        works.AddTagCommand.Execute(null);
        Assert.Equal(new[] { "сдать-в-мае" }, economy.Tags);
        Assert.Equal("", works.NewTagText);
        Assert.Contains("сдать-в-мае", works.AvailableTags);
        // A fresh HistoryTagsStore reads the same tag, so tags are persisted on the device and not
        // only held by the view model.
        Assert.Equal(new[] { "сдать-в-мае" }, new HistoryTagsStore().GetTags(economy.Entry.Id)); // метки хранятся на устройстве

        // The tag filter leaves only the tagged entry and shows its label, and clearing the filter
        // brings back both entries.
        works.SetTagFilterCommand.Execute("сдать-в-мае");
        Assert.Equal("Метка: #сдать-в-мае", works.ActiveTagFilterLabel);
        Assert.Same(economy, Assert.Single(works.FilteredEntries));
        works.ClearTagFilterCommand.Execute(null);
        Assert.Equal(2, works.FilteredEntries.Count);

        // Removing the only use of a tag also drops it from AvailableTags and from the persisted
        // store.
        works.RemoveTagCommand.Execute("сдать-в-мае");
        Assert.Empty(economy.Tags);
        Assert.DoesNotContain("сдать-в-мае", works.AvailableTags);
        Assert.Empty(new HistoryTagsStore().GetTags(economy.Entry.Id));
    }

    [Fact]
    public async Task WorkIsSavedAsDocxPdfAndMarkdown()
    {
        var (host, _, _) = await WithWorkAsync();
        using var _h = host;
        var works = (await HistoryAsync(host)).WorksHistory;
        var item = works.SelectedEntry!;
        var dir = TestEnvironment.NewDirectory();

        // Each export runs on the same entry, with the save dialog returning a distinct file name
        // in a fresh directory, and every run must report Succeeded.
        foreach (var (command, name) in new[] { (works.DownloadDocxCommand, "work.docx"), (works.DownloadPdfCommand, "work.pdf"), (works.DownloadMarkdownCommand, "work.md") })
        {
            host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(dir, name);
            await Run(command, item);
            Assert.Equal(FileGenerationOutcome.Succeeded, works.FileStatus!.Outcome);
        }

        // Each file is checked by its content: the DOCX body and the Markdown contain the theme,
        // and the PDF begins with the %PDF signature.
        using (var docx = WordprocessingDocument.Open(Path.Combine(dir, "work.docx"), false))
            Assert.Contains("Развитие экономики региона", docx.MainDocumentPart!.Document!.InnerText);
        Assert.Equal("%PDF", File.ReadAllText(Path.Combine(dir, "work.pdf"))[..4]);
        Assert.Contains("Развитие экономики региона", File.ReadAllText(Path.Combine(dir, "work.md")));
    }

    [Fact]
    public async Task DeletedWorkLeavesTheHistoryAndTheServer()
    {
        var (host, _, _) = await WithWorkAsync();
        using var _h = host;
        var works = (await HistoryAsync(host)).WorksHistory;
        var id = works.SelectedEntry!.Entry.Id;

        // Deleting removes the entry from the list, clears the selection and removes the entry
        // from the repository. A refresh afterwards reports an empty history.
        await Run(works.DeleteEntryCommand, works.SelectedEntry);

        Assert.Empty(works.HistoryEntries);
        Assert.Null(works.SelectedEntry);
        Assert.Null(await host.Get<IHistoryReadRepository>().GetByIdAsync(id));
        await Run(works.RefreshHistoryCommand);
        Assert.StartsWith("История пуста", works.StatusMessage);
    }

    [Fact]
    public async Task ReusedParametersFillTheGenerationFormWithoutGenerating()
    {
        var (host, _, generation) = await WithWorkAsync();
        using var _h = host;
        var works = (await HistoryAsync(host)).WorksHistory;
        // The form is reset to values that differ from the saved work, so the checks below pass
        // only if the reuse code restores each field.
        generation.NewWorkCommand.Execute(null);
        generation.Discipline = generation.StudentFullName = "";
        generation.SelectedGenerationTier = generation.GenerationTiers[0];
        generation.IncludeTopicOnTitlePage = true;
        // The balance is taken before reuse to show later that filling the form spends no points.
        var balance = await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!);

        // Тело лямбды PageRegistry.Create(History) (без WindowContext, которого нет вне WinUI)
        var entry = await host.Get<IHistoryReadRepository>().GetByIdAsync(works.SelectedEntry!.Entry.Id);
        // The host hands back the same GenerationViewModel, so the reused parameters land in the
        // form already in use; Assert.Same checks this.
        var vm = host.Get<GenerationViewModel>();
        await vm.InitializationTask;
        vm.SelectedWorkType = entry!.WorkType;
        vm.Theme = entry.Theme;
        vm.Discipline = entry.Discipline;
        vm.StudentFullName = entry.StudentName;
        vm.IncludeTopicOnTitlePage = entry.IncludeTopicOnTitlePage;
        // A saved entry may have no tier. When it has one that is not among the offered tiers, the
        // current selection is kept.
        if (entry.GenerationTier is { } tier)
            vm.SelectedGenerationTier = vm.GenerationTiers.FirstOrDefault(x => x.Tier == tier) ?? vm.SelectedGenerationTier;

        Assert.Same(generation, vm);
        Assert.Equal(("Реферат", "Развитие экономики региона", "Экономика", "Иванов Иван"), (vm.SelectedWorkType, vm.Theme, vm.Discipline, vm.StudentFullName));
        Assert.False(vm.IncludeTopicOnTitlePage);
        Assert.Equal(GenerationTier.High, vm.SelectedGenerationTier.Tier);
        Assert.Equal("", vm.GeneratedText); // генерация не запускается сама
        Assert.Equal(balance, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!));
    }

    [Fact]
    public async Task AssistantSessionsTabListsOpensAndDeletesAResult()
    {
        var (host, email) = await server.SignedInAsync();
        using var _h = host;
        await server.ActivatePlanAsync(email, "student");
        // After the plan is activated, a resume run creates the single session that the Assistant
        // tab should list.
        var run = await host.Get<IAssistantWorkflowOrchestrator>().RunResumeAsync(new ResumeRequest { FullName = "Иванов Иван", TargetRole = "Аналитик данных", Skills = "SQL, Python" });
        Assert.True(run.Success, run.ErrorMessage);
        var navigated = new List<AppRoute>();
        // Routes are recorded from NavigateRequested, so opening a session is checked by the route
        // it asks for.
        host.Get<AssistantNavigationState>().NavigateRequested += navigated.Add;

        var hub = await HistoryAsync(host);
        // The tab is chosen by its string key, which exposes the AssistantHistory list.
        hub.SelectTabCommand.Execute("Assistant");
        var sessions = hub.AssistantHistory;

        var session = Assert.Single(sessions.FilteredSessions);
        Assert.Equal(run.SessionId, session.Id);
        Assert.Contains("Аналитик данных", session.Title);
        Assert.False(sessions.OpenSessionCommand.CanExecute(null)); // ничего не выбрано
        sessions.SelectedSession = session;
        // Opening a resume session requests the Resume route exactly once.
        sessions.OpenSessionCommand.Execute(null);
        Assert.Equal(new[] { AppRoute.Resume }, navigated);

        // Delete acts on the selected session. It must empty the list and clear the selection, and
        // the server then returns no sessions on the first page of 50.
        await Run(sessions.DeleteSessionCommand);
        Assert.Empty(sessions.Sessions);
        Assert.Null(sessions.SelectedSession);
        Assert.Empty((await host.Get<IAssistantWorkflowOrchestrator>().GetSessionsAsync(null, 1, 50)).Items);
    }

    [Fact]
    public async Task HomeShowsRecentWorkAndSessionBalancePlanAndLinksTilesToRoutes()
    {
        // Home is fed by one generated work and by one assistant session created after plan
        // activation. Subscription state is also synced the way the app does after login.
        var (host, email, _) = await WithWorkAsync();
        using var _h = host;
        await server.ActivatePlanAsync(email, "student");
        await host.Get<IAssistantWorkflowOrchestrator>().RunResumeAsync(new ResumeRequest { FullName = "Иванов Иван", TargetRole = "Аналитик" });
        await host.Get<ISubscriptionStateService>().SyncAfterLoginAsync(); // так делает App после входа
        var navigated = new List<AppRoute>();
        host.Get<AssistantNavigationState>().NavigateRequested += navigated.Add;

        var home = host.Get<HomeViewModel>();
        await home.RefreshAsync(); // PageRegistry.ActivateAsync(Home)
        var ballots = host.Get<BallotViewModel>();
        // The balance card refreshes on its own and is polled with Until, because its value may be
        // set after RefreshBalanceAsync returns.
        await ballots.RefreshBalanceAsync();
        var plan = host.Get<SubscriptionViewModel>();

        Assert.Equal("", home.LoadError);
        Assert.StartsWith("Добро пожаловать, student.", home.WelcomeTitle);
        // Recent items come from both sources: the generation links to History and the assistant
        // session links to Resume.
        Assert.Contains(home.RecentItems, r => r is { Kind: "generation", Title: "Развитие экономики региона", NavigateRoute: AppRoute.History });
        Assert.Contains(home.RecentItems, r => r.Kind == "assistant" && r.Title.Contains("Аналитик") && r.NavigateRoute == AppRoute.Resume);
        var balance = await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!);
        Assert.True(balance > 0);
        await Until(() => ballots.BallotBalance == balance, "balance card");
        Assert.Equal(("Student", "Активна"), (plan.PlanLabel, plan.StatusLabel));

        // Each enabled tile is pressed in order, then History is requested by its string name. The
        // recorded routes must match that exact sequence, and the enabled tiles must include Solve
        // and PreSubmission.
        foreach (var tile in home.QuickActions.Where(t => t.IsEnabled))
            home.NavigateCommand.Execute(tile.Route);
        home.NavigateCommand.Execute("History");
        Assert.Equal(home.QuickActions.Where(t => t.IsEnabled).Select(t => t.Route).Append(AppRoute.History), navigated);
        Assert.Contains(AppRoute.Solve, navigated);
        Assert.Contains(AppRoute.PreSubmission, navigated);
    }

    [Fact]
    public async Task EmptyHistoryDuplicateTagAndUnpaidEntryAreExplained()
    {
        // A new account with no works shows the empty-history message right after loading.
        var (host, _) = await server.SignedInAsync();
        using var _h = host;
        var works = (await HistoryAsync(host)).WorksHistory;
        Assert.StartsWith("История пуста", works.StatusMessage);

        // Запись, сохранённая мимо генерации, не оплачена: открыть/сохранить её нельзя
        await host.Get<IHistoryWriteRepository>().SaveAsync(new GenerationHistoryEntry { WorkType = "Реферат", Theme = "Черновик", GeneratedText = "Текст черновика", Timestamp = DateTime.UtcNow });
        // The refresh picks up the record saved straight to the repository, whose billing is not
        // settled.
        await Run(works.RefreshHistoryCommand);
        var item = Assert.Single(works.HistoryEntries);
        Assert.False(item.Entry.BillingSettled);
        var messages = new List<string>();
        // Error and warning dialogs feed one message list, so the checks below do not depend on
        // which dialog reports each problem.
        host.Fake.Answers["ShowError"] = host.Fake.Answers["ShowWarning"] = a => { messages.Add((string)a[0]!); return null; };
        var path = Path.Combine(TestEnvironment.NewDirectory(), "draft.docx");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => path;
        await Run(works.DownloadDocxCommand, item);
        // The export must fail: no non-empty file is written, the status is Failed, and a
        // save-failure message is shown.
        Assert.False(File.Exists(path) && new FileInfo(path).Length > 0);
        Assert.Equal(FileGenerationOutcome.Failed, works.FileStatus!.Outcome);
        Assert.Contains(messages, m => m.StartsWith("Не удалось сохранить файл"));

        works.SelectedEntry = item;
        works.NewTagText = "черновик";
        works.AddTagCommand.Execute(null);
        // The same tag with a different first-letter case is rejected as a duplicate. Only the
        // first spelling stays, and the duplicate message is shown.
        works.NewTagText = "Черновик";
        works.AddTagCommand.Execute(null);
        Assert.Equal(new[] { "черновик" }, item.Tags);
        Assert.Contains("Такая метка уже есть у этой записи.", messages);
        // Removing the tag also clears it from the device tag store, which outlives the host.
        works.RemoveTagCommand.Execute("черновик");
    }
}

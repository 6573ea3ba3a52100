/*
 * End-to-end tests drive the knowledge base, source library, scientific-source and mentor chat
 * view models against the shared server fixture. PaidAsync signs in and activates the student
 * plan, optionally crediting points. Tests that call plain SignedInAsync check the behaviour
 * without a plan. LongText builds multi-paragraph text in which every paragraph names the topic,
 * so searches and answers have known matches. Until polls conditions whose results arrive in the
 * background, and each test disposes its host in a using block.
 */
using System.Text;
using Xunit;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>База знаний, библиотека источников, научные источники и наставник через view model и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class LibraryMentorJobTests(StandInFixture server)
{

    /// <summary>
    /// Polls every 50 ms and fails the test once the deadline passes. The condition is checked
    /// before the first wait, so a condition that already holds returns at once.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "условие не выполнилось вовремя");
    }

    /// <summary>
    /// Joins numbered paragraphs with newlines. Each paragraph states the topic once and then
    /// repeats a sentence naming it eight times, so a larger count gives text that spans many
    /// fragments. For example, 3 yields three lines numbered 1 to 3.
    /// </summary>
    private static string LongText(string topic, int paragraphs) => string.Join("\n", Enumerable.Range(1, paragraphs).Select(i =>
        $"Раздел {i}. {topic} рассматривается как управление ресурсами организации. " + string.Concat(Enumerable.Repeat($"Пример {i} показывает, как {topic} влияет на результаты работы. ", 8))));

    /// <summary>
    /// A zero or negative ballots value skips the credit, and the plan is activated either way.
    /// </summary>
    private async Task<(DesktopHost Host, string Email)> PaidAsync(int ballots = 0)
    {
        var (host, email) = await server.SignedInAsync();
        await server.ActivatePlanAsync(email, "student");
        if (ballots > 0) await server.CreditAsync(email, ballots);
        return (host, email);
    }

    [Fact]
    public async Task KnowledgeBaseCreatesCollectionAddsDocumentSearchesAndAnswersBriefOrDetailed()
    {
        var (host, _) = await PaidAsync();
        using (host)
        {
            var vm = host.Get<KnowledgeBaseViewModel>();
            await vm.Subscription.RefreshAsync();
            await vm.InitializeAsync();
            // A fresh account has no collections. Creating one selects it, so the document added
            // next is placed in that collection.
            Assert.Empty(vm.Collections);
            vm.NewCollectionName = "Менеджмент";
            await Run(vm.CreateCollectionCommand);
            Assert.Equal("Менеджмент", vm.SelectedCollection?.Name);
            vm.NewDocumentTitle = "Лекция 1";
            vm.NewDocumentText = LongText("планирование", 3);
            await Run(vm.AddDocumentCommand);
            Assert.Equal("Лекция 1", Assert.Single(vm.Documents).Title);

            // Reloading rereads the collections from the server, where the document count must now
            // be one.
            await Run(vm.LoadCollectionsCommand);
            Assert.Equal(1, Assert.Single(vm.Collections).DocumentCount);
            vm.SearchQuery = "планирование";
            await Run(vm.SearchCommand);
            // Snippets are matched ignoring case.
            Assert.Contains(vm.SearchResults, r => r.Snippet.Contains("планирование", StringComparison.OrdinalIgnoreCase));

            // The same question is asked in both modes. The concise answer cites the document
            // title in brackets, and the detailed one spans several lines and differs from it.
            vm.AnswerMode = KnowledgeAnswerMode.Concise;
            await Run(vm.AskCommand);
            var brief = vm.ChatAnswer;
            Assert.Contains("[Лекция 1]", brief);
            vm.AnswerMode = KnowledgeAnswerMode.Detailed;
            await Run(vm.AskCommand);
            Assert.Contains("\n", vm.ChatAnswer);
            Assert.NotEqual(brief, vm.ChatAnswer);
        }
    }

    [Fact]
    public async Task KnowledgeBaseKeepsPaywallAndRefusesNamelessCollection()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<KnowledgeBaseViewModel>();
            await vm.Subscription.RefreshAsync();
            // A whitespace-only name cannot create a collection. Without a plan, asking leaves the
            // answer empty and shows the subscribe button.
            vm.NewCollectionName = "  ";
            Assert.False(vm.CreateCollectionCommand.CanExecute(null));
            vm.NewCollectionName = "Право";
            await Run(vm.CreateCollectionCommand);
            vm.NewDocumentText = LongText("авторское право", 2);
            await Run(vm.AddDocumentCommand);
            vm.SearchQuery = "авторское право";
            await Run(vm.AskCommand);
            Assert.Equal("", vm.ChatAnswer);
            Assert.True(vm.Subscription.ShowSubscribeButton);
        }
    }

    [Fact]
    public async Task SourceLibraryUploadsReadsEditsAndDeletesSources()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<SourceLibraryViewModel>();
            await vm.InitializeAsync();
            Assert.StartsWith("Библиотека пуста", vm.Status);
            vm.NewCollectionName = "Курсовая";
            await Run(vm.CreateCollectionCommand);
            vm.NewCollectionName = "Архив";
            await Run(vm.CreateCollectionCommand);
            // Creating a collection selects it, so Архив is kept as the later move target and
            // Курсовая is selected before the upload.
            var archive = vm.SelectedCollection!;
            vm.SelectedCollection = vm.Collections.First(c => c.Name == "Курсовая");

            // Файл из диалога выбора: длинный TXT (больше одной порции фрагментов) и PDF.
            var dir = TestEnvironment.NewDirectory();
            var txt = Path.Combine(dir, "Менеджмент.txt");
            await File.WriteAllTextAsync(txt, LongText("менеджмент", 30));
            var pdf = Path.Combine(dir, "Реферат.pdf");
            // The PDF is produced by the program's own PdfService, so its bytes can later be
            // compared with the stored original.
            host.Get<ZENVEVAN.Infrastructure.Export.PdfService>().GeneratePdf(pdf, new Student { FullName = "Иванов Иван" }, new Teacher { FullName = "Петров П. П." }, "Реферат", "Маркетинг и сегментация рынка.\nПозиционирование товара.");
            // The open-file dialog returns both paths, and after the upload the TXT document is
            // the one selected.
            host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { pdf, txt };
            await Run(vm.UploadCommand);
            Assert.True(vm.Documents.Count == 2, vm.Status);
            Assert.Equal("Менеджмент", vm.SelectedDocument?.Title);
            // The first portion of 20 fragments arrives in the background, hence the polling.
            // MoreCommand adds further fragments, and their indexes must run from zero without
            // gaps.
            await Until(() => vm.Fragments.Count == 20);
            await Run(vm.MoreCommand);
            Assert.True(vm.Fragments.Count > 20);
            Assert.Equal(Enumerable.Range(0, vm.Fragments.Count), vm.Fragments.Select(f => f.Index));

            // Оригинал PDF: открыть (байты для просмотрщика) и сохранить, как делает страница.
            var pdfDoc = vm.Documents.Single(d => d.ContentType == "application/pdf");
            var saved = Path.Combine(dir, "копия.pdf");
            // The bytes from OriginalAsync are written to a copy, which must match the uploaded
            // PDF byte for byte.
            await File.WriteAllBytesAsync(saved, await vm.OriginalAsync(pdfDoc.Id, CancellationToken.None));
            Assert.Equal(await File.ReadAllBytesAsync(pdf), await File.ReadAllBytesAsync(saved));

            // The new text source becomes the selected document, with the plain-text content type.
            await vm.CreateTextSourceAsync("Заметка о маркетинге", "Маркетинг — управление спросом.");
            Assert.Equal("Заметка о маркетинге", vm.SelectedDocument?.Title);
            Assert.Equal("text/plain", vm.SelectedDocument?.ContentType);

            // The favourite flag, the new title and the move to Архив are checked after one
            // SaveCommand. The saved document must carry the new title, sit in Архив and keep the
            // favourite flag.
            await Run(vm.FavoriteCommand);
            Assert.True(vm.SelectedDocument?.IsFavorite);
            vm.DocumentTitle = "Маркетинг: заметка";
            vm.SelectedCollection = archive;
            await Run(vm.SaveCommand);
            var edited = vm.Documents.Single(d => d.Title == "Маркетинг: заметка");
            Assert.Equal(archive.Id, edited.CollectionId);
            Assert.True(edited.IsFavorite);

            vm.SelectedDocument = edited;
            // Deleting the note leaves the two uploaded documents.
            await Run(vm.DeleteCommand);
            Assert.DoesNotContain(vm.Documents, d => d.Id == edited.Id);
            Assert.Equal(2, vm.Documents.Count);
        }
    }

    [Fact]
    public async Task SourceLibrarySearchesIndexesAnswersAnalysesAndExports()
    {
        // Points are credited up front because the analysis step below reports points as charged.
        var (host, _) = await PaidAsync(ballots: 20);
        using (host)
        {
            var vm = host.Get<SourceLibraryViewModel>();
            await vm.InitializeAsync();
            vm.NewCollectionName = "Экономика";
            await Run(vm.CreateCollectionCommand);
            await vm.CreateTextSourceAsync("Цифровая экономика", LongText("цифровая платформа", 4));
            var document = vm.SelectedDocument!;

            vm.Query = "платформа";
            await Run(vm.SearchCommand);
            // Every paragraph contains the query, so more than one hit is expected, and all hits
            // come from the single document.
            Assert.True(vm.SearchResults.Count > 1, vm.Status);
            Assert.All(vm.SearchResults, h => Assert.Equal(document.Id, h.Fragment.DocumentId));
            // Opening a hit replaces the fragment list with that hit's fragment alone.
            await vm.OpenHitAsync(vm.SearchResults[1]);
            Assert.Equal(vm.SearchResults[1].Fragment, Assert.Single(vm.Fragments));

            await Run(vm.IndexCommand);
            // The backreference \1 forces the saved, total and new counts to be the same number:
            // on a fresh document every fragment is indexed and every one is new.
            Assert.Matches(@"^Смысловой индекс сохранён: (\d+) из \1 фрагментов. Новых: \1.", vm.Status);

            Assert.True((await vm.QueryAccessAsync(CancellationToken.None)).Allowed);
            // Access must be allowed before asking, and the question is limited to the one
            // document through SelectedSourceIds.
            vm.SelectedSourceIds = [document.Id];
            vm.Query = "Как цифровая платформа влияет на результаты?";
            await vm.AskAsync();
            // The answer cites the source title in brackets and leaves exactly one entry in
            // QuestionHistory.
            Assert.Contains("[Цифровая экономика]", vm.Answer);
            Assert.NotEmpty(vm.AnswerSources);
            var question = Assert.Single(vm.QuestionHistory);

            // A quote must be available before AnalyzeAsync. The status then reports the quoted
            // points as charged, and the analysis replaces the answer.
            var quote = await vm.AnalysisQuoteAsync(CancellationToken.None);
            Assert.True(quote.Available, quote.ErrorCode);
            await vm.AnalyzeAsync(quote);
            Assert.Contains($"Списано: {quote.Points} баллов", vm.Status);
            Assert.NotEqual(question.Response.Answer, vm.Answer);

            // RestoreQuestion brings back the earlier answer. The export text begins with that
            // answer and continues with a sources section that numbers the source S1.
            vm.RestoreQuestion(question);
            Assert.Equal(question.Response.Answer, vm.Answer);
            var markdown = Path.Combine(TestEnvironment.NewDirectory(), "ответ.md");
            await File.WriteAllTextAsync(markdown, vm.ExportText());
            var text = await File.ReadAllTextAsync(markdown);
            Assert.StartsWith(question.Response.Answer, text);
            Assert.Contains("Источники\n[S1] Цифровая экономика", text);
        }
    }

    [Fact]
    public async Task ScientificSourcesAreFoundPickedVerifiedProcessedThroughTheHubAndRemoved()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            // The notification connection must be running before processing starts, otherwise the
            // intermediate status checked below is never received.
            await host.Get<ClientSessionNotifications>().StartAsync();
            var vm = host.Get<SourceLibraryViewModel>();
            await vm.InitializeAsync();

            // Setting the category and the query starts the workspace search by itself, so
            // WorkspaceSearchTask is awaited instead of a command.
            vm.FileCategory = "Книги";
            vm.WorkspaceQuery = "менеджмент";
            await vm.WorkspaceSearchTask;
            Assert.Equal("Основы менеджмента", Assert.Single(vm.WorkspaceBooks).Title);

            // One publication is found and picked by hand, and a second search is auto-selected,
            // giving two selections.
            vm.ScientificQuery = "экономика";
            await vm.FindScientificAsync();
            var found = Assert.Single(vm.ScientificResults);
            await vm.SelectScientificAsync(found);
            vm.ScientificQuery = "образование";
            await vm.FindScientificAsync();
            await vm.AutoSelectScientificAsync();
            Assert.Equal(2, vm.ScientificSelections.Count);

            var selection = vm.ScientificSelections.First(s => s.Source.SourceId == found.SourceId);
            // Processing with verify leaves the source at MetadataVerified. After each call the
            // selection is looked up again by id instead of reusing the old object.
            await vm.ProcessScientificAsync(selection, verify: true);
            Assert.Equal(ScientificSourceStatus.MetadataVerified, vm.ScientificSelections.First(s => s.Id == selection.Id).Source.Status);

            var statuses = new List<string>();
            // Statuses are collected under a lock, because status changes driven by the hub may be
            // raised on another thread while the test reads the list.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Status)) lock (statuses) statuses.Add(vm.Status); };
            await vm.ProcessScientificAsync(selection);
            lock (statuses) Assert.Contains(statuses, s => s.StartsWith("Извлекаем текст"));   // стадия приходит только через хаб
            var processed = vm.ScientificSelections.First(s => s.Id == selection.Id);
            Assert.Equal("Completed", processed.ProcessingStatus);
            Assert.NotNull(processed.DocumentId);
            // Refreshing the processed selection reports the content as saved. The library then
            // lists a document with the publication's title under the returned DocumentId.
            await vm.RefreshScientificProcessingAsync(processed);
            Assert.StartsWith("Содержимое сохранено", vm.Status);
            await vm.RefreshAsync();
            Assert.Contains(vm.Documents, d => d.Id == processed.DocumentId && d.Title == found.Title);

            // Deleting removes the selection, and a new workspace gets a different
            // ScientificWorkId and starts with no selections.
            await vm.DeleteScientificAsync(processed);
            Assert.DoesNotContain(vm.ScientificSelections, s => s.Id == selection.Id);
            var work = vm.ScientificWorkId;
            await vm.NewScientificWorkspaceAsync();
            Assert.NotEqual(work, vm.ScientificWorkId);
            Assert.Empty(vm.ScientificSelections);
            await host.Get<ClientSessionNotifications>().StopAsync();
        }
    }

    [Fact]
    public async Task ScientificSearchWithNoMatchReportsNoProviderOutage()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<SourceLibraryViewModel>();
            await vm.InitializeAsync();
            vm.WorkspaceQuery = "квантовая хромодинамика"; // поиск по каталогам (OpenAlex, Crossref, OpenLibrary)
            await vm.WorkspaceSearchTask;
            // An unmatched catalogue query must give no books and no search error, so an empty
            // result is not treated as a failure.
            Assert.Empty(vm.WorkspaceBooks);
            Assert.Equal("", vm.SearchError);

            vm.ScientificQuery = "квантовая хромодинамика";
            await vm.FindScientificAsync();
            // The scientific search reports zero publications on page one in its normal status
            // text.
            Assert.Equal("Найдено публикаций: 0. Страница 1. Метаданные и аннотация не означают чтение полной статьи.", vm.Status);
        }
    }

    [Fact]
    public async Task SourceLibraryCancelsRunningProcessingAndExplainsUserMistakes()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<SourceLibraryViewModel>();
            await vm.InitializeAsync();

            // Input mistakes are refused with a status: a note without a selected collection, a
            // question with no sources selected, and a non-numeric year, which is rejected before
            // any search.
            await vm.CreateTextSourceAsync("Без коллекции", "текст");
            Assert.Equal("Укажите коллекцию, название и текст заметки.", vm.Status);
            vm.Query = "вопрос";
            await vm.AskAsync();
            Assert.Equal("Выберите источники и задайте вопрос.", vm.Status);
            vm.ScientificQuery = "маркетинг";
            vm.ScientificYearFrom = "две тысячи";
            await vm.FindScientificAsync();
            Assert.Equal("Введите год числом.", vm.Status);

            // With the year cleared, the search runs. The single result is selected and processing
            // starts without being awaited.
            vm.ScientificYearFrom = "";
            await vm.FindScientificAsync();
            await vm.SelectScientificAsync(Assert.Single(vm.ScientificResults));
            var selection = Assert.Single(vm.ScientificSelections);
            var running = vm.ProcessScientificAsync(selection);
            // The 200 ms delay lets processing begin, so the cancel hits a running operation, and
            // the server must then record the run as Cancelled.
            await Task.Delay(200);
            vm.CancelOperation();
            await running;
            Assert.StartsWith("Операция отменена", vm.Status);
            var progress = await host.Get<SourceLibraryClient>().ScientificProcessing(selection.WorkId, selection.Id, CancellationToken.None);
            Assert.Equal("Cancelled", progress.State);
        }
    }

    [Fact]
    public async Task MentorSavesProfileChatsRunsQuickActionsPlansAndSwitchesThreads()
    {
        var (host, _) = await PaidAsync();
        using (host)
        {
            var vm = host.Get<MentorChatViewModel>();
            await vm.Subscription.RefreshAsync();
            // A paid account starts with no threads. The saved profile is read back from the
            // server through GetProfileAsync.
            await vm.InitializeAsync();
            Assert.Empty(vm.Threads);
            vm.University = "СПбГЭУ";
            vm.Specialty = "Экономика";
            vm.Disciplines = "Микроэкономика, статистика";
            await Run(vm.SaveProfileCommand);
            Assert.Equal("Экономика", (await host.Get<IMentorApiClient>().GetProfileAsync()).Specialty);

            // The first message starts a thread, which becomes both the only thread and the
            // current one.
            vm.DraftMessage = "Что такое эластичность спроса?";
            await Run(vm.SendMessageCommand);
            await Until(() => vm.Messages.Count == 2 && !vm.IsBusy);   // выбор созданного диалога перечитывает его сообщения
            Assert.Equal(["user", "assistant"], vm.Messages.Select(m => m.Role));
            Assert.Contains("эластичность", vm.Messages[1].Text);
            var first = Assert.Single(vm.Threads);
            Assert.Equal(first.Id, vm.CurrentThreadId);

            // The 'explain' quick action adds a user and assistant pair to the current thread and
            // mentions the saved specialty. 'plan' fills PlanMarkdown with a title naming the
            // specialty.
            await Run(vm.QuickActionCommand, "explain");
            await Until(() => vm.Messages.Count == 4 && !vm.IsBusy);
            Assert.StartsWith("Объясняю", vm.Messages[^1].Text);
            Assert.Contains("«Экономика»", vm.Messages[^1].Text);
            await Run(vm.QuickActionCommand, "plan");
            Assert.StartsWith("# План: План обучения по специальности Экономика", vm.PlanMarkdown);

            // A new thread clears the messages and CurrentThreadId. The 'prepare' action on the
            // draft then creates a second thread.
            await Run(vm.NewThreadCommand);
            Assert.Empty(vm.Messages);
            Assert.Null(vm.CurrentThreadId);
            vm.DraftMessage = "Как готовиться к экзамену по статистике?";
            await Run(vm.QuickActionCommand, "prepare");
            await Until(() => vm.Messages.Count == 2 && !vm.IsBusy);
            Assert.Equal(2, vm.Threads.Count);
            Assert.StartsWith("План подготовки", vm.Messages[^1].Text);

            // Selecting the first thread again reloads its four messages, starting with the
            // original question.
            vm.SelectedThread = vm.Threads.First(t => t.Id == first.Id);
            await Until(() => vm.Messages.Count == 4 && !vm.IsBusy);
            Assert.Equal(first.Id, vm.CurrentThreadId);
            Assert.Contains("эластичность", vm.Messages[0].Text);
        }
    }

    [Fact]
    public async Task MentorKeepsPaywallAndIgnoresEmptyMessage()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
        {
            var vm = host.Get<MentorChatViewModel>();
            await vm.Subscription.RefreshAsync();
            // Without a plan, a whitespace draft disables sending and a real message adds nothing.
            // The quick action creates no thread on the server, and an error dialog is raised.
            vm.DraftMessage = "   ";
            Assert.False(vm.SendMessageCommand.CanExecute(null));
            vm.DraftMessage = "Объясни регрессию";
            await Run(vm.SendMessageCommand);
            Assert.Empty(vm.Messages);
            await Run(vm.QuickActionCommand, "explain");
            Assert.Empty(await host.Get<IMentorApiClient>().GetThreadsAsync());
            Assert.Contains("ShowError", host.Fake.Calls);
        }
    }
}

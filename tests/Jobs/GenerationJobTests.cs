/*
 * Drives the new-work page through GenerationViewModel, the program's services and the fixture's
 * server, using a signed-in host whose balance is credited on the server. FormAsync signs in,
 * credits ballots and awaits the view model's InitializationTask; Fill then sets a complete
 * course-work form, including a teacher picked through search text. Tests run commands, answer
 * file, confirmation and status dialogs through host.Fake.Answers, and check generated text, saved
 * files, review issues and the server-side balance. In these tests a default generation costs 10
 * ballots from the starting 500: one run leaves 490, two leave 480, and a generation plus one
 * fragment leaves 489.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Formatting;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Tests.Desktop;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Страница «Новая работа» (GenerationPage и её панели) через GenerationViewModel, службы программы и заместитель сервера.</summary>
[Collection(StandInCollection.Name)]
public class GenerationJobTests(StandInFixture server)
{
    /// <summary>
    /// Generated text is expected to begin with this theme, and the Markdown export must contain
    /// it.
    /// </summary>
    private const string Theme = "Развитие малого бизнеса в регионе";

    /// <summary>
    /// credit defaults to 500; a value of 0 skips crediting, which the unpaid-user test relies on.
    /// </summary>
    private async Task<(DesktopHost Host, string Email, GenerationViewModel Vm)> FormAsync(int credit = 500)
    {
        var (host, email) = await server.SignedInAsync();
        if (credit > 0) await server.CreditAsync(email, credit);
        var vm = host.Get<GenerationViewModel>();
        // Awaiting InitializationTask ensures work types, teachers and balance are loaded before a
        // test reads them or fills the form.
        await vm.InitializationTask;
        return (host, email, vm);
    }

    private static void Fill(GenerationViewModel vm, string workType = "Курсовая работа")
    {
        vm.SelectedWorkType = workType;
        vm.Discipline = "Региональная экономика";
        vm.Theme = Theme;
        vm.StudentFullName = "Сидоров Пётр Андреевич";
        vm.StudentGroup = "ЭК-21";
        vm.StudentDirection = "Экономика";
        // The search text must narrow TeachersView to exactly one teacher; Assert.Single fails on
        // zero or several matches.
        vm.TeacherSearchText = "Петрова";
        vm.SelectedTeacher = Assert.Single(vm.TeachersView);
    }


    /// <summary>
    /// Reads the balance from IBallotService rather than from the view model, so it reflects what
    /// the server charged.
    /// </summary>
    private static async Task<int> BalanceAsync(DesktopHost host) =>
        await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!);

    /// <summary>
    /// This helper is named File, so within this class the framework type has to be written as
    /// System.IO.File.
    /// </summary>
    private static string File(string name, string text)
    {
        // Each call uses a new directory, so repeated names such as plan.txt never collide.
        var path = Path.Combine(TestEnvironment.NewDirectory(), name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    private static string DocxText(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        // Paragraph texts are joined with "\n", so an expectation spanning several paragraphs is
        // written with "\n" between them.
        return string.Join("\n", document.MainDocumentPart!.Document!.Body!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>Прикрепляет файл с планом и просит заменить план работы планом из файла (кнопка страницы).</summary>
    private static void AttachPlan(DesktopHost host, GenerationViewModel vm, string content)
    {
        var files = host.Get<FileManagementViewModel>();
        files.AddFiles([File("plan.txt", content)]);
        // Appends the replace-plan wish on its own line; TrimStart drops the leading newline when
        // the request was empty, so "" becomes the wish text followed by ".".
        vm.RequestText = (vm.RequestText.TrimEnd() + "\n" + AttachmentPlanWishes.Replace + ".").TrimStart('\n');
    }

    /// <summary>Готовая работа с замечаниями проверки; Literature — единственное замечание с местом в тексте («Список литературы»).</summary>
    private async Task<(DesktopHost Host, GenerationViewModel Vm, GenerationReviewIssue Literature)> ReviewedAsync(string? plan = null)
    {
        var (host, _, vm) = await FormAsync();
        Fill(vm);
        if (plan is not null) AttachPlan(host, vm, plan);
        await Run(vm.GenerateCommand);
        // Single throws unless exactly one review issue has a position in the text, which the
        // tests use as the literature issue.
        return (host, vm, vm.Review!.Issues.Single(i => i.Start is not null));
    }

    [Fact]
    public async Task FormOpensWithDictionariesAndBalance_FieldsAndTeacherPickerFill_CostIsEstimated()
    {
        var (host, _, vm) = await FormAsync(credit: 120);
        using var _h = host;
        Assert.Contains("Курсовая работа", vm.WorkTypes);
        Assert.Contains("Отчёт по практике", vm.WorkTypes);
        Assert.Equal("", vm.WorkTypeLoadError);
        Assert.Contains(vm.Teachers, t => t.FullName == "Петрова Анна Сергеевна");
        Assert.Equal("", vm.TeacherLoadError);
        // The balance shown is the 120 credited for this test.
        Assert.Equal(120, vm.BallotBalance);

        Fill(vm);
        Assert.Equal("Петрова Анна Сергеевна", vm.TeacherSearchText);
        // Picking the teacher replaced the search text with the full name.
        Assert.Equal("Тема · Курсовая работа", vm.MainFieldLabel);
        vm.SelectedWorkType = "Отчёт по практике";
        Assert.True(vm.ShowPracticeFields);
        vm.PracticeKind = "Производственная";
        // A practice report also needs the organization, so generating stays disabled until it is
        // set.
        Assert.False(vm.GenerateCommand.CanExecute(null)); // WorkInputProfile: отчёту по практике нужна и база практики
        vm.PracticeOrganization = "ООО «Вектор»";
        vm.IncludeTopicOnTitlePage = false;
        vm.SelectedGenerationTier = vm.GenerationTiers.Single(t => t.Tier == GenerationTier.High);
        vm.SelectedVolume = vm.GenerationVolumes.Single(v => v.Pages == 15);
        await Run(vm.RefreshGenerationStateCommand);
        Assert.Equal("≈ 30 балл(ов)", vm.EstimatedCostSummary); // 15 страниц × 2 за «Максимум»
        Assert.Contains("На балансе: 120", vm.EstimatedCostHint);
        Assert.Contains("включённая AI-доработка", vm.ReviewRepairQuoteStatus);

        // The volume is 36000 characters, which at 1800 characters per page gives 20 pages; at 2
        // ballots per page on the highest tier that is 40.
        vm.TargetCharacterText = "36000"; // точный объём вместо условных страниц: 20 страниц
        await Run(vm.RefreshGenerationStateCommand);
        Assert.Equal("≈ 40 балл(ов)", vm.EstimatedCostSummary);
        // 40 does not exceed the 120 on the balance, so no purchase is needed.
        Assert.False(vm.NeedsBallotPurchase);
        Assert.True(vm.GenerateCommand.CanExecute(null));
    }

    [Fact]
    public async Task GenerateShowsProgressResultStatusDialogAndRecentOperations()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        var generating = new List<bool>();
        // Records every IsGenerating change; a normal run must produce exactly true, then false.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.IsGenerating)) generating.Add(vm.IsGenerating); };
        GenerationCompletionStatus? shown = null;
        // The status dialog answer captures the status shown and returns null.
        host.Fake.Answers["ShowGenerationStatusAsync"] = a => { shown = (GenerationCompletionStatus)a[0]!; return null; };

        await Run(vm.GenerateCommand);

        Assert.Equal([true, false], generating); // индикатор прогресса
        Assert.StartsWith(Theme, vm.GeneratedText);
        Assert.Contains("Глава 2", vm.GeneratedText);
        Assert.True(vm.ResultHistoryId > 0);
        Assert.Equal("Списано баллов: 10.", vm.ResultPaymentStatus);
        // The balance updates after generation finishes, so the test waits for it instead of
        // reading it once: 500 − 10 = 490.
        await Until(() => vm.BallotBalance == 490, "balance refreshed after generation");
        Assert.Equal(FileGenerationOutcome.Completed, vm.FileStatus!.Outcome); // диалог отслеживания (TrackingButton)
        Assert.Contains("Запрос отправлен на сервер.", vm.FileStatus.Events);
        Assert.True(vm.UseSavePrimaryAction);
        // The status reports the character count of the generated text.
        Assert.Equal(vm.GeneratedText.Length, shown!.CharacterCount);

        shown = null;
        await Run(vm.ShowGenerationStatusCommand); // кнопка «Статус генерации»
        Assert.NotNull(shown);

        // «Последние операции на сервере»: PageRegistry.ShowRecentGenerationAsync
        var reader = Assert.IsAssignableFrom<IGenerationOperationReader>(host.Get<IWorkflowOrchestrator>());
        // Only one operation exists for this fresh account.
        var operation = Assert.Single(await reader.GetRecentOperationsAsync());
        Assert.Equal(vm.ResultHistoryId, operation.HistoryId);
        Assert.Contains($"Учебная работа · ", GenerationOperationLabels.Describe(operation));
        Assert.Contains($"Готово · запись в истории №{vm.ResultHistoryId}", GenerationOperationLabels.Describe(operation));
    }

    [Fact]
    public async Task OtherUniversityPracticeReportSavesAsDocxWithTitlePage()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm, "Отчёт по практике");
        // The theme is cleared; the generated report still starts from the practice kind.
        vm.Theme = "";
        vm.PracticeKind = "Производственная";
        vm.PracticeOrganization = "ООО «Вектор»";
        vm.SelectedUniversity = UniversityCatalog.Other;
        Assert.True(vm.IsOtherUniversity);
        // Choosing the other-university option requires a manually entered teacher, so generating
        // is blocked until one is set.
        Assert.False(vm.GenerateCommand.CanExecute(null)); // для иного вуза преподаватель вводится вручную
        vm.CustomUniversityName = "Томский государственный университет";
        vm.CustomFacultyName = "Экономический факультет";
        vm.CustomCity = "Томск";
        vm.ManualTeacherName = "Кузнецов Олег Игоревич";
        vm.ManualTeacherPosition = "доцент";

        await Run(vm.GenerateCommand);
        Assert.StartsWith("Отчёт по практике: Производственная", vm.GeneratedText);
        Assert.Contains("Характеристика организации", vm.GeneratedText);

        var path = Path.Combine(TestEnvironment.NewDirectory(), "report.docx");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => path;
        await Run(vm.SaveCommand);
        Assert.Equal($"Работа сохранена: {path}", vm.GenerationStatus);
        var text = DocxText(path);
        // The last expectation spans three paragraphs of the title page, joined by DocxText with
        // "\n".
        foreach (var expected in new[] { "Томский государственный университет", "Томск", "Сидоров Пётр Андреевич", "Кузнецов Олег Игоревич", "Характеристика организации",
                     "Вид практики:\nПроизводственная\nБаза практики: ООО «Вектор»" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public async Task SavesPdfMarkdownAndWelreRioDocx_ExportsZip_OpensDocx()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        var notes = File("notes.txt", "Малый бизнес региона вырос на двенадцать процентов за последние три года.");
        host.Get<FileManagementViewModel>().AddFiles([notes]);
        vm.IncludeTopicOnTitlePage = false;
        await Run(vm.GenerateCommand);
        var folder = TestEnvironment.NewDirectory();

        // Saves the same result three times, once per format, each to the path answered by the
        // save dialog.
        foreach (var (format, name) in new[] { (ExportFormat.Docx, "work.docx"), (ExportFormat.Pdf, "work.pdf"), (ExportFormat.Markdown, "work.md") })
        {
            vm.SelectedExportFormat = format;
            host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(folder, name);
            await Run(vm.SaveCommand);
            // Each save must report Succeeded in the file status.
            Assert.Equal(FileGenerationOutcome.Succeeded, vm.FileStatus!.Outcome);
        }
        var docx = DocxText(Path.Combine(folder, "work.docx"));
        Assert.Contains("Петрова Анна Сергеевна", docx); // титульный лист СПбГЭУ
        Assert.Contains("Сидоров Пётр Андреевич", docx);
        // The topic caption is absent because IncludeTopicOnTitlePage was switched off before
        // generating.
        Assert.DoesNotContain("на тему:", docx); // тема и её подпись сняты с титульного листа
        Assert.Contains("Глава 1", docx);
        // A PDF file must begin with the four ASCII bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(Path.Combine(folder, "work.pdf")), 0, 4));
        var markdown = System.IO.File.ReadAllText(Path.Combine(folder, "work.md"));
        Assert.Contains(Theme, markdown);
        Assert.Contains("Заключение", markdown);

        var zip = Path.Combine(folder, "work.zip");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => zip;
        await Run(vm.ExportToZipCommand);
        Assert.Equal($"Архив сохранён: {zip}", vm.GenerationStatus);
        using (var archive = ZipFile.OpenRead(zip))
        {
            // The work's DOCX sits at the archive root with no folder, and the attached notes are
            // placed under sources/.
            Assert.Contains(archive.Entries, e => e.FullName.EndsWith(".docx") && !e.FullName.Contains('/'));
            Assert.Contains(archive.Entries, e => e.FullName == "sources/notes.txt");
        }

        // «Открыть DOCX»: файл уходит системе (xdg-open); здесь xdg-open — сценарий, записывающий путь.
        var bin = TestEnvironment.NewDirectory();
        var opened = Path.Combine(bin, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // This script writes directly without a rename, so the file can appear before its content
        // is complete.
        System.IO.File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        System.IO.File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await Run(vm.OpenDocxCommand);
            // Waits up to 100 × 50 ms for the file to appear.
            for (var i = 0; i < 100 && !System.IO.File.Exists(opened); i++) await Task.Delay(50);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The extra delay gives the script time to finish writing the path before it is read.
        await Task.Delay(100);
        var openedPath = System.IO.File.ReadAllText(opened);
        Assert.EndsWith(".docx", openedPath);
        Assert.Contains("Глава 1", DocxText(openedPath));
    }

    [Fact]
    public async Task AttachmentsPlanFromFileRequirementsSampleAndLibrarySourcesReachTheWork()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        // The plan text has the plan header, three sections, a blank line and then a fact that
        // must reach the work.
        AttachPlan(host, vm, "План работы:\nВведение\nАнализ рынка\nЗаключение\n\nМалый бизнес региона вырос на двенадцать процентов за последние три года.");
        Assert.StartsWith("Прикреплено файлов: 1.", vm.AttachmentHint);

        var sample = Path.Combine(TestEnvironment.NewDirectory(), "sample.docx");
        // Builds a sample DOCX with the program's own exporter, so the sample parser receives a
        // document of a known shape.
        await host.Get<IGenerationExportCoordinator>().ExportDocumentAsync(sample, ExportFormat.Docx, new Student { FullName = "Образцов" },
            new Teacher { FullName = "Учитель" }, new WorkRequest { WorkType = "Реферат", Theme = "Образец" }, "Введение\n\nТекст образца.\n\nЗаключение\n\nВыводы.");
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { sample };
        await Run(vm.AttachSampleCommand);
        Assert.StartsWith("Образец: структурный профиль", vm.SampleProfile);
        Assert.StartsWith("Образец разобран: sample.docx", vm.MaterialStatus);
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { File("guide.txt", "Объём работы не менее 20 страниц. Шрифт Times New Roman, кегль 14.") };
        await Run(vm.AttachRequirementsCommand);
        Assert.StartsWith("Требования загружены: guide.txt", vm.MaterialStatus);

        // Библиотека (GenerationSourcePicker): документы источников и научный набор пользователя.
        var library = host.Get<SourceLibraryClient>();
        var collection = await library.CreateCollection("Диплом", default);
        await library.UploadText(collection.Id, "Статистика МСП.txt", "Статистика малого и среднего предпринимательства.", default);
        var documents = await library.Documents(default);
        var workspace = await library.CreateScientificWorkspace(default);
        vm.SourceDocumentIds = [.. documents.Select(d => d.Id)];
        // The workspace list must contain exactly the workspace just created.
        Assert.Equal([workspace], await library.ScientificWorkspaces(default));
        vm.ScientificWorkspaceId = workspace;
        // The summary counts one library document and mentions the scientific workspace.
        Assert.Equal("Выбрано источников библиотеки: 1; выбран набор научных источников.", vm.LibrarySelectionSummary);

        await Run(vm.GenerateCommand);
        Assert.Contains("Анализ рынка", vm.GeneratedText); // план из файла заменил план типа работы
        // The type's default plan is gone: no second chapter appears.
        Assert.DoesNotContain("Глава 2", vm.GeneratedText);
        Assert.Contains("двенадцать процентов", vm.GeneratedText);
        // The library document is listed as the first numbered source.
        Assert.Contains("1. " + documents[0].Title, vm.GeneratedText);
    }

    [Fact]
    public async Task CancelStopsGeneration_RegenerateMakesNewVersion_NewWorkClearsForm()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        // Cancels as soon as IsGenerating turns true; the handler is removed afterwards so later
        // generations run to completion.
        System.ComponentModel.PropertyChangedEventHandler cancel = (_, e) =>
        {
            if (e.PropertyName == nameof(vm.IsGenerating) && vm.IsGenerating) vm.CancelCommand.Execute(null); // «Отмена» во время генерации
        };
        vm.PropertyChanged += cancel;
        await Run(vm.GenerateCommand);
        vm.PropertyChanged -= cancel;
        Assert.Equal("Генерация отменена.", vm.GenerationStatus);
        Assert.Equal(FileGenerationOutcome.StoppedByUser, vm.FileStatus!.Outcome);
        Assert.False(vm.HasResult);
        // A cancelled generation charges nothing.
        Assert.Equal(500, await BalanceAsync(host));

        await Run(vm.GenerateCommand);
        var first = vm.ResultHistoryId;
        Assert.True(vm.RegenerateCommand.CanExecute(null));
        await Run(vm.RegenerateCommand); // «Повторить»
        Assert.NotEqual(first, vm.ResultHistoryId);
        // Two completed generations cost 2 × 10, leaving 480.
        Assert.Equal(480, await BalanceAsync(host));

        // New work clears the theme, the result and the review but keeps the student's title-page
        // data.
        vm.NewWorkCommand.Execute(null);
        Assert.Equal("", vm.Theme);
        Assert.Equal("", vm.GeneratedText);
        Assert.Equal(0, vm.ResultHistoryId);
        Assert.Null(vm.Review);
        Assert.False(vm.RegenerateCommand.CanExecute(null));
        Assert.Equal("Сидоров Пётр Андреевич", vm.StudentFullName); // данные титульного листа остаются
    }

    [Fact]
    public async Task ReviewPanelRefreshesRepairsAttachesInsertsDefersAcceptsAndReplaces()
    {
        // A plan with only the introduction and literature sections yields three issues for
        // missing sections, each with no position.
        var (host, vm, literature) = await ReviewedAsync("План работы:\nВведение\nСписок литературы");
        using var _h = host;
        var missing = vm.Review!.Issues.Where(i => i.Start is null).ToList(); // Глава 1, Глава 2, Заключение
        Assert.Equal(3, missing.Count);
        // The issue with a position is among those the included repair attempt covers.
        Assert.Contains(literature.Id, vm.Review.Repair!.OriginalIssueIds);

        await vm.RefreshReviewAsync();
        Assert.Equal("Замечания обновлены.", vm.ReviewStatus);

        await vm.RunIncludedReviewAttemptAsync(literature.Id, "Иванов И. И. Малый бизнес. 2020.", [literature.Id]);
        Assert.Contains("дополнен по материалу: Иванов И. И. Малый бизнес", vm.GeneratedText);
        Assert.Equal("Completed", vm.Review!.Repair!.State);
        // Still 490 after the attempt, so the included attempt cost nothing beyond the generation.
        Assert.Equal(490, await BalanceAsync(host)); // включённая попытка без доплаты

        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { File("data.txt", "Выручка предприятий выросла на 8 процентов.") };
        await vm.AttachReviewFileAsync(missing[2].Id);
        // The attached file is stored as material for that issue, with its text read from the
        // file.
        Assert.Contains(vm.Review!.Materials, m => m.IssueId == missing[2].Id && m.FileName == "data.txt" && m.Text.Contains("8 процентов"));

        // Insert takes the text to add and, as its last argument, the section it goes after.
        await vm.ReviewActionAsync(missing[0].Id, "Insert", "Глава 1. Теоретические основы малого бизнеса.", null, null, "Введение");
        Assert.Contains("Глава 1. Теоретические основы", vm.GeneratedText);
        await vm.ReviewActionAsync(missing[1].Id, "Defer");
        await vm.ReviewActionAsync(missing[2].Id, "Accept");
        await vm.ReviewActionAsync(literature.Id, "Replace", "Список использованных источников");
        Assert.Contains("Список использованных источников", vm.GeneratedText);
        var states = vm.Review!.Issues.ToDictionary(i => i.Id, i => i.State);
        // Insert resolves an issue, Defer defers it and Accept accepts it.
        Assert.Equal(("Resolved", "Deferred", "Accepted"), (states[missing[0].Id], states[missing[1].Id], states[missing[2].Id]));
        Assert.Equal("Замечание обновлено.", vm.ReviewStatus);
    }

    [Fact]
    public async Task ReviewIssueIsHighlightedInThePreview()
    {
        var (host, vm, literature) = await ReviewedAsync();
        using var _h = host;
        // GenerationReviewPreview: блоки предпросмотра с замечанием (якорь сверяется по GenerationReviewRules.Hash).
        var marked = Assert.Single(GenerationPreviewBlocks.Create(vm.GeneratedText, vm.Review), b => b.IssueIds.Count > 0);
        Assert.Equal([literature.Id], marked.IssueIds);
        // Заголовок главы выделен в предпросмотре, и его нельзя перегенерировать как абзац.
        var chapter = GenerationPreviewBlocks.Create("1. Теоретические основы\n\nТекст главы.", null)[0];
        Assert.True(chapter.Kind == AcademicLineKind.ChapterHeading && chapter.IsHeading);
    }

    [Fact]
    public async Task ReviewIssueCodesAreThePageOnes_MissingSectionsOfferInsertion()
    {
        var (host, vm, literature) = await ReviewedAsync("План работы:\nВведение\nСписок литературы");
        using var _h = host;
        var missing = vm.Review!.Issues.Where(i => i.Start is null).ToList();
        // «Заменить на» для замечания без места в тексте доступно только для missing_required_content (GenerationReviewRules.Insert).
        Assert.Equal(["missing_required_content", "missing_required_content", "missing_required_content"], missing.Select(i => i.Code));
        // The positioned issue uses the source_limitations code.
        Assert.Equal("source_limitations", literature.Code); // подпись «Источники»
        // Insert also works on a different missing section, with the text placed after the
        // introduction.
        await vm.ReviewActionAsync(missing[1].Id, "Insert", "Глава 2. Практика малого бизнеса.", null, null, "Введение");
        Assert.Contains("Глава 2. Практика малого бизнеса.", vm.GeneratedText);
    }

    [Fact]
    public async Task MaterialAddedToAnIssueIsUsedByTheIncludedAttempt()
    {
        var (host, vm, literature) = await ReviewedAsync();
        using var _h = host;
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { File("sources.txt", "Петров П. П. Региональная экономика. 2021.") };
        await vm.AttachReviewFileAsync(literature.Id); // «Добавить файл»
        // Attaching a file does not settle the issue; it still needs a decision.
        Assert.True(GenerationReviewRules.NeedsDecision(vm.Review!.Issues.Single(i => i.Id == literature.Id)));

        // The material text is empty, so the attempt must take its material from the attached
        // file.
        await vm.RunIncludedReviewAttemptAsync(literature.Id, "", [literature.Id]); // «Одна включённая попытка AI-доработки»
        Assert.Equal("Completed", vm.Review!.Repair!.State);
        Assert.Contains("дополнен по материалу: Петров П. П. Региональная экономика", vm.GeneratedText);
    }

    [Fact]
    public async Task SelectedFragmentIsRegeneratedAfterConfirmationAndUndone()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        await Run(vm.GenerateCommand);
        var original = vm.GeneratedText;
        // Selects the first paragraph that opens the introduction; start is its offset in the
        // text.
        var paragraph = original.Split("\n\n").First(p => p.StartsWith("В разделе «Введение»"));
        var start = original.IndexOf(paragraph, StringComparison.Ordinal);

        vm.SetPreviewSelection(start, 10);
        Assert.False(vm.RegenerateFragmentCommand.CanExecute(null)); // выделение короче 20 символов
        // Selecting the whole paragraph meets the length rule and enables fragment regeneration.
        vm.SetPreviewSelection(start, paragraph.Length);
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        await Run(vm.RegenerateFragmentCommand);

        Assert.Contains("этот фрагмент переработан", vm.GeneratedText);
        // Everything before the selection is unchanged.
        Assert.Equal(original[..start], vm.GeneratedText[..start]);
        // 500 − 10 for the generation − 1 for the fragment = 489.
        Assert.Equal(489, await BalanceAsync(host));
        vm.UndoFragmentCommand.Execute(null);
        Assert.Equal(original, vm.GeneratedText);
        // Undo restores the original text exactly and then disables itself.
        Assert.False(vm.UndoFragmentCommand.CanExecute(null));
    }

    [Fact]
    public async Task UnpaidUserIsToldToBuyBallotsUntilCredited()
    {
        var (host, email, vm) = await FormAsync(credit: 0);
        using var _h = host;
        Fill(vm);
        await Run(vm.RefreshGenerationStateCommand);
        Assert.True(vm.NeedsBallotPurchase); // главная кнопка — «Докупить баллы»
        // With no balance the page asks for a purchase and generating is disabled.
        Assert.False(vm.GenerateCommand.CanExecute(null));
        Assert.Contains("На балансе: 0", vm.EstimatedCostHint);

        // Crediting exactly the cost of one generation makes the run possible and leaves 0
        // afterwards.
        await server.CreditAsync(email, 10);
        await Run(vm.RefreshGenerationStateCommand);
        Assert.False(vm.NeedsBallotPurchase);
        await Run(vm.GenerateCommand);
        Assert.True(vm.HasResult);
        Assert.Equal(0, await BalanceAsync(host));
    }

    [Fact]
    public async Task FormMistakesAreReportedBeforeAnythingIsSpent()
    {
        var (host, _, vm) = await FormAsync();
        using var _h = host;
        Fill(vm);
        vm.Theme = "";
        await Run(vm.RefreshGenerationStateCommand);
        // Without a theme no cost is calculated.
        Assert.Equal("Стоимость рассчитается после заполнения темы.", vm.EstimatedCostHint);
        Assert.False(vm.GenerateCommand.CanExecute(null));

        vm.Theme = Theme;
        // 500 characters is below the 1800-character minimum, so the range message is shown.
        vm.TargetCharacterText = "500";
        await Run(vm.RefreshGenerationStateCommand);
        Assert.Equal("Укажите от 1 до 100 условных страниц или от 1 800 до 180 000 символов.", vm.EstimatedCostHint);
        vm.TargetCharacterText = "";

        vm.TeacherSearchText = "";
        // Clearing the search text also clears the selected teacher.
        Assert.Null(vm.SelectedTeacher);
        Assert.False(vm.GenerateCommand.CanExecute(null));
        vm.SelectedTeacher = vm.Teachers[0];

        // The plan file lacks the plan header, so the attachment check fails before anything is
        // charged.
        AttachPlan(host, vm, "Введение\nЗаключение"); // нет заголовка «План работы:»
        await Run(vm.GenerateCommand);
        // Итог — в окне статуса (GenerationStatus могут перезаписать запоздавшие отметки прогресса: в тесте нет UI-контекста).
        Assert.Equal((FileGenerationOutcome.Failed, AttachmentPlanWishes.ValidationMessage("full_work_material_plan_missing")), (vm.FileStatus!.Outcome, vm.FileStatus.Stage));
        Assert.False(vm.HasResult);
        // The failed run left the balance untouched at 500.
        Assert.Equal(500, await BalanceAsync(host));
    }
}

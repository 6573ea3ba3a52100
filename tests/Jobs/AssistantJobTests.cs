/*
 * Runs the assistant tools end to end. Each test signs in against the server from the shared
 * StandInFixture, may activate a plan, resolves a screen's view model from the DesktopHost it gets
 * back, refreshes that screen's subscription gate and then drives commands as the UI would.
 * Dialogs are answered through host.Fake.Answers: file paths for the open and save dialogs, true
 * for confirmations, and a capture for warnings. Saved files are read back with the Open XML SDK.
 * Other tests cover the paywall for unpaid users, payment in ballots and input checks that keep
 * run commands disabled.
 */
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Export;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels.Assistant;
using ZenveVan.Tests.Desktop;
using W = DocumentFormat.OpenXml.Wordprocessing;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Инструменты ассистента через view models программы, Infrastructure и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class AssistantJobTests(StandInFixture server)
{
    /// <summary>
    /// Four heading and paragraph pairs. Joined they run to several hundred characters, over the
    /// 500-character analysis minimum, while the second element alone is under 200, which the
    /// mistakes test relies on.
    /// </summary>
    private static readonly string[] Work =
    [
        "Машинное обучение в образовании",
        "Машинное обучение позволяет компьютерам находить закономерности в данных без явного программирования. В образовании алгоритмы анализируют успеваемость студентов и помогают преподавателям.",
        "Методы исследования",
        "В работе сравниваются три алгоритма: логистическая регрессия, случайный лес и градиентный бустинг. Выборка включает 1200 студентов за 2021–2023 годы. Качество моделей оценивалось по точности и полноте.",
        "Результаты",
        "Градиентный бустинг показал точность 87 процентов и лучше других алгоритмов предсказывал риск отчисления. Случайный лес оказался устойчивее к пропускам в данных. Логистическая регрессия проще для интерпретации преподавателями.",
        "Заключение",
        "Основной вывод: алгоритмы машинного обучения полезны для раннего выявления студентов группы риска. Внедрение требует прозрачности моделей и защиты персональных данных студентов.",
    ];

    /// <summary>
    /// Order matters: the plan is activated on the server first, then synced into the desktop
    /// subscription state before any screen refreshes its gate.
    /// </summary>
    private async Task<(DesktopHost Host, string Email)> PaidAsync(string plan = "student")
    {
        var (host, email) = await server.SignedInAsync();
        await server.ActivatePlanAsync(email, plan);
        await host.Get<ISubscriptionStateService>().SyncAfterLoginAsync(); // так делает App после входа
        return (host, email);
    }

    /// <summary>
    /// Refreshes the screen's gate before the test drives any command, since the run commands
    /// follow the gate state, as the unpaid test shows.
    /// </summary>
    private static async Task<T> ScreenAsync<T>(DesktopHost host, Func<T, SubscriptionGatePresenter> gate) where T : notnull
    {
        var vm = host.Get<T>();
        await gate(vm).RefreshAsync();
        return vm;
    }


    /// <summary>
    /// One Word paragraph per string. The document is disposed when the method returns, which
    /// writes the file, and the fixed name means a second call in the same directory overwrites it.
    /// </summary>
    private static string Docx(string dir, IEnumerable<string> paragraphs)
    {
        var path = Path.Combine(dir, "работа.docx");
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p))))));
        return path;
    }

    private static string Txt(string dir, string text, string name = "конспект.txt")
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Body.InnerText joins paragraphs without separators, so callers can only check substrings.
    /// </summary>
    private static string DocxText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.Body!.InnerText;
    }

    /// <summary>
    /// The open dialog answers with a one-element array. The save answer is set only when a path is
    /// given, otherwise an earlier answer, or the proxy's null default, stays in place.
    /// </summary>
    private static void Pick(DesktopHost host, string open, string? save = null)
    {
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { open };
        if (save is not null) host.Fake.Answers["SaveFileDialogAsync"] = _ => save;
    }

    [Fact]
    public async Task Analysis_AttachAnalyseSaveAndHandOffToDefence()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();
        var vm = await ScreenAsync<DocumentAnalysisViewModel>(host, m => m.Subscription);
        Pick(host, Docx(dir, Work), Path.Combine(dir, "analysis.md"));

        await Run(vm.BrowseFileCommand);
        Assert.EndsWith("работа.docx", vm.SelectedFilePath);
        Assert.Contains("Градиентный бустинг", vm.PreviewText);
        // Analyze becomes runnable once a file with enough text has been attached.
        Assert.True(vm.AnalyzeCommand.CanExecute(null));
        await Run(vm.AnalyzeCommand);
        Assert.True(vm.HasResult);
        Assert.StartsWith("Машинное обучение", vm.Summary);
        Assert.NotEmpty(vm.ThesisItems);
        Assert.NotEmpty(vm.TeacherQuestionsItems);
        // The remarks must pick up the "87" from the results paragraph of the sample.
        Assert.Contains(vm.RemarksItems, r => r.Contains("87"));

        await Run(vm.ExportMarkdownCommand);
        var md = File.ReadAllText(Path.Combine(dir, "analysis.md"));
        Assert.Contains("# Анализ документа", md);
        Assert.Contains(vm.TeacherQuestionsItems[0], md);
        // The save dialog is re-answered so the second export writes the .docx path rather than
        // the .md one.
        host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(dir, "analysis.docx");
        await Run(vm.ExportDocxCommand);
        var docx = DocxText(Path.Combine(dir, "analysis.docx"));
        Assert.Contains("Вопросы преподавателя", docx);
        Assert.Contains(vm.ThesisItems[0], docx);

        // «Подготовить защиту по анализу»: Shell слушает NavigateRequested и активирует экран защиты (PageRegistry.ActivateAsync).
        AppRoute? route = null;
        // The navigation state is a singleton, so this handler sees the event the analysis view
        // model raises.
        host.Get<AssistantNavigationState>().NavigateRequested += r => route = r;
        vm.OpenDefensePrepCommand.Execute(null);
        Assert.Equal(AppRoute.Defense, route);
        var defense = await ScreenAsync<DefensePrepViewModel>(host, m => m.Subscription);
        // Navigating to the defence screen must pick up the handed-off analysis: the source mode
        // switches to analysis and the new session is preselected.
        await defense.OnNavigatedToAsync();
        Assert.True(defense.IsAnalysisSource);
        var session = Assert.Single(defense.AnalysisSessions);
        Assert.Equal(session.Id, defense.SelectedAnalysisSessionId);
        // The session title is built from the attached file name.
        Assert.StartsWith("Анализ: работа.docx", session.Title);
        await Run(defense.PrepareCommand);
        Assert.Contains(defense.QuestionItems, q => q.Contains("алгоритм", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Defence_SourcesAttachPrepareSwitchTabAndSaveDocx()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();
        // One entry is written straight into history so that loading sources yields exactly one
        // item.
        await host.Get<IHistoryWriteRepository>().SaveAsync(new GenerationHistoryEntry
        {
            WorkType = "Курсовая работа", Theme = "Машинное обучение в образовании", Discipline = "Информатика",
            GeneratedText = string.Join("\n\n", Work), Timestamp = DateTime.UtcNow,
        });
        var vm = await ScreenAsync<DefensePrepViewModel>(host, m => m.Subscription);
        Pick(host, Txt(dir, string.Join("\n\n", Work)), Path.Combine(dir, "defense.docx"));

        await Run(vm.BrowseFileCommand);
        Assert.True(vm.IsFileSource);
        // The label leaves its placeholder text once a file has been read.
        Assert.NotEqual("Источник не выбран", vm.CharCountLabel);
        await Run(vm.LoadSourcesCommand);
        var work = Assert.Single(vm.HistoryEntries);
        vm.SourceMode = DefensePrepSourceMode.History; // как выбирает DefensePage
        // After switching to History mode with nothing selected, Prepare is disabled even though a
        // file is still attached.
        Assert.False(vm.PrepareCommand.CanExecute(null));
        vm.SelectedHistoryId = work.Id;
        vm.Discipline = "Информатика";
        await Run(vm.PrepareCommand);
        Assert.True(vm.HasResult);
        Assert.True(vm.ShowQuestions);
        Assert.NotEmpty(vm.QuestionItems);
        // Exactly one answer per question.
        Assert.Equal(vm.QuestionItems.Count, vm.AnswerItems.Count);

        vm.SelectTabCommand.Execute(DefensePrepResultTab.DefenseSpeech1Min);
        Assert.True(vm.ShowTextResult);
        Assert.StartsWith("Уважаемая комиссия!", vm.ResultContent);
        // The one-minute speech is kept to check later that the DOCX contains it even though
        // another tab is selected at export; its first 60 characters are compared.
        var oneMinute = vm.ResultContent;
        vm.SelectTabCommand.Execute(DefensePrepResultTab.DefenseSpeeches);
        Assert.Contains("Спасибо за внимание", vm.ResultContent);

        await Run(vm.ExportDocxCommand);
        var docx = DocxText(Path.Combine(dir, "defense.docx"));
        Assert.Contains("Вопросы комиссии", docx);
        Assert.Contains(vm.QuestionItems[0], docx);
        Assert.Contains(oneMinute[..60], docx);
    }

    [Fact]
    public async Task Exam_AttachAndCreateAllFourMaterials()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var vm = await ScreenAsync<ExamHubViewModel>(host, m => m.Subscription);
        // Joined with single newlines, unlike the double newlines used by the other sources.
        Pick(host, Txt(TestEnvironment.NewDirectory(), string.Join("\n", Work)));

        await Run(vm.BrowseFileCommand);
        await Run(vm.GenerateCommand);
        Assert.True(vm.HasResult);
        // Each of the four materials must have at least one well-formed item: a numbered ticket
        // with an answer, a test question with more than one option and a valid correct index, a
        // two-sided flashcard and an open question with a hint.
        Assert.Contains(vm.TicketItems, t => t.Question.StartsWith("Билет 1.") && t.Answer.Length > 0);
        Assert.Contains(vm.TestItems, t => t.Options.Count > 1 && t.CorrectIndex < t.Options.Count);
        Assert.Contains(vm.FlashcardItems, f => f.Front.Length > 0 && f.Back.Length > 0);
        Assert.Contains(vm.OpenQuestionItems, q => q.Hint.Length > 0);
        // Study progress starts at zero of the total item count.
        Assert.Equal($"Изучено 0/{vm.TotalStudyItems}", vm.StudyStatsLabel);
    }

    [Fact]
    public async Task Practice_WalkTheStepsAndCreateThePack()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var vm = await ScreenAsync<PracticeWizardViewModel>(host, m => m.Subscription);
        // Данные студента, которые сохранила форма новой работы (GenerationViewModel), заполняют первый шаг.
        var settings = host.Get<ISettingsPersistence>();
        // These keys are the ones the new-work form writes; SaveAsync runs before the wizard reads
        // them.
        settings.Set("StudentFullName", "Иванов Иван Иванович");
        settings.Set("StudentGroup", "ИВТ-41");
        settings.Set("StudentDirection", "Прикладная информатика");
        await settings.SaveAsync();
        await vm.InitializeFromSettingsAsync(); // PageRegistry.ActivateAsync
        Assert.Equal("ИВТ-41", vm.StudentGroup);
        // StudentDirection fills the wizard's Specialty field.
        Assert.Equal("Прикладная информатика", vm.Specialty);
        vm.NextStepCommand.Execute(null);
        Assert.True(vm.IsOrganizationStep);
        vm.Organization = "ООО «Вектор»";
        vm.SupervisorName = "Петров П. П.";
        vm.SupervisorTitle = "ведущий инженер";
        vm.Period = "01.07–28.07.2025";
        vm.NextStepCommand.Execute(null);
        // Going forward and back returns to the organisation step with its fields kept.
        vm.PreviousStepCommand.Execute(null);
        Assert.True(vm.IsOrganizationStep);
        vm.NextStepCommand.Execute(null);
        vm.Theme = "Автоматизация учёта заявок";
        vm.Notes = "Изучил структуру отдела. Настроил базу данных заявок. Подготовил отчёт для руководителя.";
        // Generate stays disabled until the confirmation step, even with every field filled.
        Assert.False(vm.GenerateCommand.CanExecute(null));
        vm.NextStepCommand.Execute(null);
        Assert.Equal("Шаг 4 из 4: Подтверждение", vm.StepTitle);

        await Run(vm.GenerateCommand);
        Assert.True(vm.IsResultsStep);
        Assert.Contains("ООО «Вектор»", vm.ReportText);
        // Notes has three sentences and the diary is expected to have three entries.
        Assert.Equal(3, vm.DiaryEntries.Count);
        Assert.Contains("Иванов Иван Иванович", vm.CharacteristicText);
        Assert.Contains("Автоматизация учёта заявок", vm.AssignmentText);
    }

    [Fact]
    public async Task Presentation_FromHistoryEstimateCreatePreviewAndSavePptx()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();
        await host.Get<IHistoryWriteRepository>().SaveAsync(new GenerationHistoryEntry
        {
            WorkType = "Курсовая работа", Theme = "Машинное обучение в образовании", GeneratedText = string.Join("\n\n", Work), Timestamp = DateTime.UtcNow,
        });
        var wizard = await ScreenAsync<PresentationWizardViewModel>(host, m => m.Subscription);
        var vm = wizard.Composer;
        // Confirmations are answered yes, so the price prompt lets generation go ahead.
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(dir, "slides.pptx");

        await vm.LoadHistoryAsync();
        vm.SelectedHistory = Assert.Single(vm.HistoryItems);
        // Selecting a history item fills Theme from the entry.
        Assert.Equal("Машинное обучение в образовании", vm.Theme);
        vm.SlideCount = 6;
        await vm.EstimateAsync();
        // With the Student plan the price is covered by the subscription.
        Assert.Equal("Включено в подписку (1 доступная операция)", vm.PriceLabel);
        await vm.GenerateAsync();
        Assert.Equal(6, vm.Slides.Count);
        // The first slide takes the theme as its title, and a section heading of the source
        // becomes a slide title.
        Assert.Equal("Машинное обучение в образовании", vm.CurrentSlide!.Title);
        Assert.Contains(vm.Slides, s => s.Title == "Результаты");
        Assert.False(vm.HasSpeech);

        // false exports the slides as PPTX; the Plus test passes true to save the speech as DOCX.
        await vm.ExportAsync(false);
        Assert.Equal("Презентация сохранена в PPTX.", vm.Status);
        using var pptx = PresentationDocument.Open(Path.Combine(dir, "slides.pptx"), false);
        // The file's slide count matches the view model. The titles are taken in SlideIdList order
        // from the first drawing paragraph of each slide part and must match in order.
        Assert.Equal(vm.Slides.Count, GeneratedFile.CountSlides(pptx));
        var part = pptx.PresentationPart!;
        Assert.Equal(vm.Slides.Select(s => s.Title), part.Presentation!.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => ((SlidePart)part.GetPartById(id.RelationshipId!)).Slide!.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>().First().InnerText));

        // Речь для защиты (Plus) только в Student+: с планом Student цена не подтверждается и слайдов нет.
        vm.IsPlus = true;
        // IsPlus has just been switched on, and the Student plan lacks the speech option, so
        // generation stops before any slide is made.
        await vm.GenerateAsync();
        Assert.Equal("Для презентации с речью нужна активная Student+ и доступный лимит.", vm.Status);
        Assert.Empty(vm.Slides);
    }

    [Fact]
    public async Task Plus_AttachCreateWithSpeechAndSaveSpeechDocx()
    {
        // This plan includes the speech option, so generation with IsPlus succeeds.
        var (host, _) = await PaidAsync("student_plus");
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();
        var wizard = await ScreenAsync<PresentationWizardViewModel>(host, m => m.Subscription);
        var vm = wizard.Composer;
        vm.IsPlus = true; // PageRegistry для маршрута Plus
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        Pick(host, Docx(dir, Work), Path.Combine(dir, "speech.docx"));

        await vm.BrowseAsync();
        Assert.Equal("работа.docx", vm.SourceLabel);
        vm.DefenceMinutes = 7;
        await vm.GenerateAsync();
        Assert.True(vm.HasSpeech);
        Assert.StartsWith("Уважаемая комиссия!", vm.SpeechText);

        // true exports the speech text as DOCX.
        await vm.ExportAsync(true);
        Assert.Equal("Речь сохранена в DOCX.", vm.Status);
        Assert.Contains("Спасибо за внимание", DocxText(Path.Combine(dir, "speech.docx")));
    }

    [Fact]
    public async Task Presentation_WithoutPlanIsPaidInBallotsOnSuccess()
    {
        // Signed in without a plan, so the balance starts at 0 and payment is in ballots.
        var (host, email) = await server.SignedInAsync();
        using var _h = host;
        var vm = (await ScreenAsync<PresentationWizardViewModel>(host, m => m.Subscription)).Composer;
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        Pick(host, Docx(TestEnvironment.NewDirectory(), Work));
        await vm.BrowseAsync();

        await vm.GenerateAsync(); // баланс 0
        // The estimate shows an upper bound of 2 ballots, charged only when the result succeeds.
        Assert.Equal("До 2 баллов; списание только за успешный результат", vm.PriceLabel);
        Assert.Equal("Недостаточно баллов.", vm.Status);
        Assert.Empty(vm.Slides);

        await server.CreditAsync(email, 5);
        await vm.GenerateAsync();
        // Trace: 5 ballots credited, 1 charged for the successful run, leaving 4, as the balance
        // check below confirms.
        Assert.Equal("Готово. Списано 1 баллов.", vm.Status);
        Assert.NotEmpty(vm.Slides);
        Assert.Equal(4, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!));
    }

    [Fact]
    public async Task Resume_LivePreviewRowsCreateAndSaveDocx()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();
        var vm = await ScreenAsync<ResumeViewModel>(host, m => m.Subscription);
        host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(dir, "resume.docx");

        vm.FullName = "Анна Смирнова";
        vm.TargetRole = "Аналитик данных";
        // The live preview rebuilds when properties change and opens with the name in capitals.
        Assert.StartsWith("АННА СМИРНОВА", vm.LivePreviewMarkdown);
        Assert.Contains("Аналитик данных", vm.LivePreviewMarkdown);
        vm.AddExperienceCommand.Execute(null);
        vm.AddEducationCommand.Execute(null);
        // After one add each list holds two rows, so each list starts with one row.
        Assert.Equal(2, vm.ExperienceItems.Count);
        Assert.Equal(2, vm.EducationItems.Count);
        vm.ExperienceItems[0].Title = "Стажёр-аналитик";
        vm.ExperienceItems[0].Company = "Сбер";
        vm.ExperienceItems[0].Period = "2024";
        // The newly added education row, at index 1, is filled in, not the initial one.
        vm.EducationItems[1].Institution = "МГУ";
        vm.EducationItems[1].Degree = "Бакалавр, прикладная математика";
        vm.Skills = "SQL, Python, Power BI";
        Assert.Contains("Стажёр-аналитик — Сбер", vm.LivePreviewMarkdown);
        vm.IncludeCoverLetter = true;

        await Run(vm.GenerateCommand);
        Assert.True(vm.HasGeneratedResult);
        // Experience entries appear as "### Title — Company (Period)" headings.
        Assert.Contains("### Стажёр-аналитик — Сбер (2024)", vm.GeneratedResumeMarkdown);
        Assert.Contains("МГУ", vm.GeneratedResumeMarkdown);
        // The cover letter quotes the target role.
        Assert.Contains("«Аналитик данных»", vm.CoverLetterMarkdown);

        await Run(vm.ExportDocxCommand);
        var docx = DocxText(Path.Combine(dir, "resume.docx"));
        Assert.Contains("Сопроводительное письмо", docx);
        Assert.Contains("Сбер", docx);
    }

    [Fact]
    public async Task Interview_StartAnswerAndNextQuestion()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var vm = await ScreenAsync<InterviewViewModel>(host, m => m.Subscription);
        vm.Track = InterviewTrack.SoftwareDevelopment;
        vm.Level = InterviewLevel.Standard;
        vm.QuestionCount = 2;
        vm.TrackContext = "C#, SQL";

        // «Вопросы и ответы»: все вопросы сразу, с примером ответа; «Следующий вопрос» только в симуляции.
        vm.Mode = InterviewMode.QuestionAndAnswer;
        await Run(vm.StartCommand);
        // Q&A mode produces both questions at once, each with a reference answer.
        Assert.Equal(2, vm.Messages.Count(m => m.HasReferenceAnswer));
        vm.UserAnswer = "ответ";
        // Next stays disabled in Q&A mode even with an answer typed.
        Assert.False(vm.NextCommand.CanExecute(null));

        vm.Mode = InterviewMode.Simulation;
        vm.UserAnswer = "";
        await Run(vm.StartCommand);
        Assert.True(vm.HasSession);
        // Progress reads answered over total.
        Assert.Equal("0/2", vm.ProgressLabel);
        Assert.StartsWith("Вопрос 1", Assert.Single(vm.Messages).Text);
        vm.UserAnswer = "Пишу запросы на SQL, например отчёт по продажам, и проверяю результат тестами.";
        await Run(vm.NextCommand);
        Assert.Equal("1/2", vm.ProgressLabel);
        // The answer box is cleared once an answer is submitted.
        Assert.Equal("", vm.UserAnswer);
        // Trace of the simulation: question 1, the user's answer, an evaluation starting
        // "Оценка:", then question 2.
        Assert.Equal(["assistant", "user", "assistant", "assistant"], vm.Messages.Select(m => m.Role));
        Assert.StartsWith("Оценка:", vm.Messages[2].Text);
        Assert.StartsWith("Вопрос 2", vm.Messages[3].Text);
    }

    [Fact]
    public async Task UnpaidUser_SeesThePaywallAndGetsNoResult()
    {
        var (host, _) = await server.SignedInAsync();
        using var _h = host;
        // The sync runs without activating a plan, so every gate sees no subscription.
        await host.Get<ISubscriptionStateService>().SyncAfterLoginAsync();
        var dir = TestEnvironment.NewDirectory();
        Pick(host, Docx(dir, Work));
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;

        var analysis = await ScreenAsync<DocumentAnalysisViewModel>(host, m => m.Subscription);
        var defense = await ScreenAsync<DefensePrepViewModel>(host, m => m.Subscription);
        var exam = await ScreenAsync<ExamHubViewModel>(host, m => m.Subscription);
        var practice = await ScreenAsync<PracticeWizardViewModel>(host, m => m.Subscription);
        var wizard = await ScreenAsync<PresentationWizardViewModel>(host, m => m.Subscription);
        var resume = await ScreenAsync<ResumeViewModel>(host, m => m.Subscription);
        var interview = await ScreenAsync<InterviewViewModel>(host, m => m.Subscription);
        // Every screen's gate must show the paywall and the subscribe button and hide the run
        // button.
        Assert.All(new[] { analysis.Subscription, defense.Subscription, exam.Subscription, practice.Subscription, wizard.Subscription, resume.Subscription, interview.Subscription },
            gate => Assert.True(gate.ShowPaywall && gate.ShowSubscribeButton && !gate.ShowRunButton));

        await Run(analysis.BrowseFileCommand);
        await Run(exam.BrowseFileCommand);
        await Run(defense.BrowseFileCommand);
        resume.FullName = "Анна Смирнова";
        // Even with files attached and a name typed, none of these run commands can execute.
        Assert.False(analysis.AnalyzeCommand.CanExecute(null) || exam.GenerateCommand.CanExecute(null) || defense.PrepareCommand.CanExecute(null)
                     || resume.GenerateCommand.CanExecute(null) || interview.StartCommand.CanExecute(null));
        // Презентация проверяется сервером: без подписки она платная, а баллов нет — слайдов нет.
        await wizard.Composer.BrowseAsync();
        await wizard.Composer.GenerateAsync();
        Assert.Empty(wizard.Composer.Slides);
        // Besides no slides, no session id is set and the first page of 50 server sessions is
        // empty.
        Assert.Null(wizard.Composer.ResultSessionId);
        Assert.Empty((await host.Get<ZENVEVAN.Infrastructure.Services.IAssistantWorkflowOrchestrator>().GetSessionsAsync(null, 1, 50)).Items);
    }

    [Fact]
    public async Task UserMistakes_KeepTheRunButtonsOff()
    {
        var (host, _) = await PaidAsync();
        using var _h = host;
        var dir = TestEnvironment.NewDirectory();

        // Слишком короткий документ для анализа (меньше 500 символов).
        var analysis = await ScreenAsync<DocumentAnalysisViewModel>(host, m => m.Subscription);
        Pick(host, Txt(dir, Work[1]));
        await Run(analysis.BrowseFileCommand);
        Assert.False(analysis.AnalyzeCommand.CanExecute(null));

        // Неподдерживаемый формат: предупреждение, файл не выбран.
        var exam = await ScreenAsync<ExamHubViewModel>(host, m => m.Subscription);
        string? warning = null;
        // The warning's first argument is captured; the proxy records the call as well.
        host.Fake.Answers["ShowWarning"] = a => warning = (string)a[0]!;
        Pick(host, Txt(dir, "старый формат", "лекция.doc"));
        await Run(exam.BrowseFileCommand);
        // A .doc file is refused, so no path is selected.
        Assert.Null(exam.SelectedFilePath);
        Assert.NotNull(warning);

        // Мастер практики не идёт дальше без ФИО.
        var practice = await ScreenAsync<PracticeWizardViewModel>(host, m => m.Subscription);
        practice.NextStepCommand.Execute(null);
        // Without a name, Next stays on the student step.
        Assert.True(practice.IsStudentStep);

        // Резюме без ФИО не создаётся.
        var resume = await ScreenAsync<ResumeViewModel>(host, m => m.Subscription);
        resume.TargetRole = "Аналитик";
        Assert.False(resume.GenerateCommand.CanExecute(null));

        // Своё направление собеседования без названия.
        var interview = await ScreenAsync<InterviewViewModel>(host, m => m.Subscription);
        interview.Track = InterviewTrack.Custom;
        // A custom interview track needs a name before Start is enabled.
        Assert.False(interview.StartCommand.CanExecute(null));

        // Презентация: слайдов меньше трёх.
        var wizard = await ScreenAsync<PresentationWizardViewModel>(host, m => m.Subscription);
        Pick(host, Docx(dir, Work));
        await wizard.Composer.BrowseAsync();
        // With 2 slides Generate stays disabled even though a source file is attached.
        wizard.Composer.SlideCount = 2;
        Assert.False(wizard.Composer.GenerateCommand.CanExecute(null));
    }
}

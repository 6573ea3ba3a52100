using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Documents;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels;
using ZenveVan.Tests.Desktop;
using W = DocumentFormat.OpenXml.Wordprocessing;

using static ZenveVan.Tests.Jobs.Commands;

namespace ZenveVan.Tests.Jobs;

/// <summary>Решение задач и проверка перед сдачей через view models программы, Infrastructure и заместителя сервера.</summary>
[Collection(StandInCollection.Name)]
public class SolvePreSubmissionJobTests(StandInFixture server)
{
    /// <summary>
    /// The expected answer follows from the arithmetic: (12+8) is 20, times 3 is 60, and 60 divided
    /// by 4 is 15.
    /// </summary>
    private const string Problem = "Найдите значение выражения (12+8)*3/4";


    /// <summary>
    /// Writes one paragraph per string, each with a single run that sets the font for both the
    /// Ascii and HighAnsi ranges. FontSize is measured in half-points, so "24" means 12 pt. With no
    /// strings the body is empty, which gives a valid DOCX without text. The path is returned so a
    /// call can be passed straight to AttachAsync or used as a lambda result.
    /// </summary>
    private static string Docx(string path, string font, params string[] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(
            new W.Run(new W.RunProperties(new W.RunFonts { Ascii = font, HighAnsi = font }, new W.FontSize { Val = "24" }), new W.Text(p))))));
        return path;
    }

    /// <summary>
    /// InnerText joins the paragraph texts with no separator. That is why a saved "Ответ" paragraph
    /// followed by "15" is matched as "Ответ15".
    /// </summary>
    private static string Text(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.InnerText;
    }

    /// <summary>
    /// Credits the account only when ballots is positive, so a zero call leaves the new user with
    /// an empty balance for the refusal tests.
    /// </summary>
    private async Task<(DesktopHost Host, string Email, SolveViewModel Solve)> SolveScreenAsync(int ballots)
    {
        var (host, email) = await server.SignedInAsync();
        if (ballots > 0) await server.CreditAsync(email, ballots);
        return (host, email, host.Get<SolveViewModel>());
    }

    /// <summary>Кнопка «Прикрепить условие из документа» (SolvePage): диалог → ILocalDocumentAttachService → Problem.</summary>
    private static async Task<bool> AttachAsync(DesktopHost host, SolveViewModel model, string path)
    {
        // The fake file dialog returns this single path, so the First() call below always picks
        // the file the test built.
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { path };
        var documents = host.Get<ILocalDocumentAttachService>();
        var picked = (await host.Get<IDialogService>().OpenFileDialogAsync(documents.OpenFileDialogFilter, false)).First();
        ZENVEVAN.Core.Documents.LocalDocumentAttachResult result;
        // A thrown exception reports failure instead of failing the test. This mirrors how the
        // page treats an unreadable document.
        try { result = await documents.AttachFromPathAsync(picked, 2000); }
        catch (Exception) { return false; } // страница: «Не удалось прочитать документ»
        // The text is accepted only when it is between 1 and 8000 characters. Otherwise Problem is
        // left as it was, which DocumentWithoutTextIsNotAttached relies on.
        if (!(result.Success && result.PlainText.Length is > 0 and <= 8000)) return false;
        model.Problem = result.PlainText;
        return true;
    }

    [Fact]
    public async Task ConditionAttachedFromDocumentIsSolvedWithAnswerSolutionAndVerification()
    {
        var (host, _, vm) = await SolveScreenAsync(20);
        using var _h = host;
        Assert.False(vm.SolveCommand.CanExecute(null)); // пустое условие не решается

        Assert.True(await AttachAsync(host, vm, Docx(Path.Combine(TestEnvironment.NewDirectory(), "задача.docx"), "Times New Roman", Problem)));
        Assert.Contains("(12+8)*3/4", vm.Problem);
        vm.Discipline = "Математика";
        vm.SelectedDetail = vm.Details.First(d => d.Code == "detailed");
        // The first tier is chosen. The balance check at the end of this test assumes that tier's
        // price.
        vm.SelectedTier = vm.Tiers[0];
        await Run(vm.SolveCommand);

        Assert.Equal("15", vm.Answer);
        Assert.Contains("(12+8)*3/4 = 15", vm.Solution);
        Assert.Contains("сводится к вычислению", vm.Explanation);
        Assert.Equal("Готово: Verified", vm.Status);
        Assert.False(vm.IsBusy);
        Assert.True(vm.ExportCommand.CanExecute(null)); // DOCX-результат готов
        Assert.Equal(18, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!)); // «Быстро» — 2 балла
    }

    [Fact]
    public async Task SolutionIsCopiedAndSavedAsSourceDocxAndAsFormulaDocx()
    {
        var (host, _, vm) = await SolveScreenAsync(20);
        using var _h = host;
        string? copied = null;
        // Captures the text the copy command hands to the clipboard fake. The fake returns null
        // because SetText has no result.
        host.Fake.Answers["SetText"] = a => { copied = (string)a[0]!; return null; };
        Assert.False(vm.CopyCommand.CanExecute(null));
        vm.Problem = Problem;
        await Run(vm.SolveCommand);

        vm.CopyCommand.Execute(null);
        // The clipboard text is expected as section headings and values joined by "\n", in this
        // order: answer, solution, explanation.
        Assert.Equal($"Ответ\n15\nРешение\n{vm.Solution}\nОбъяснение\n{vm.Explanation}", copied);

        var dir = TestEnvironment.NewDirectory();
        // Answers the save dialog ahead of ExportCommand so the DOCX lands in the new directory.
        host.Fake.Answers["SaveFileDialogAsync"] = _ => Path.Combine(dir, "solve.docx");
        await Run(vm.ExportCommand);
        Assert.Equal("DOCX сохранён.", vm.Status);
        Assert.Equal(FileGenerationOutcome.Succeeded, vm.FileStatus!.Outcome);
        var saved = Text(Path.Combine(dir, "solve.docx"));
        Assert.Contains("(12+8)*3/4", saved);
        Assert.Contains("Ответ15", saved);

        // «Сохранить DOCX с формулами»: SolvePage передаёт в VM запись SolveMathView (WebView2 здесь не запустить);
        // VM отмечает итог сохранения по файлу, который оставила запись.
        var formulas = Path.Combine(dir, "formulas.docx");
        // The delegate plays the part of the formula view's recording and writes a real DOCX at
        // the same path.
        await vm.SaveResultFileAsync(formulas, () => Task.Run(() => Docx(formulas, "Cambria Math", "Ответ", vm.Answer)));
        Assert.Equal(FileGenerationOutcome.Succeeded, vm.FileStatus!.Outcome);
        var empty = Path.Combine(dir, "empty.docx");
        // A zero-byte file at the target path must make SaveResultFileAsync throw and must leave
        // FileStatus marked Failed.
        await Assert.ThrowsAnyAsync<Exception>(() => vm.SaveResultFileAsync(empty, () => File.WriteAllBytesAsync(empty, [])));
        Assert.Equal(FileGenerationOutcome.Failed, vm.FileStatus!.Outcome);
    }

    [Fact]
    public async Task CancelStopsTheSolveAndShowsNoAnswer()
    {
        var (host, _, vm) = await SolveScreenAsync(20);
        using var _h = host;
        vm.Problem = Problem;

        // The task is not awaited, so IsBusy can be observed and CancelCommand can run while the
        // solve is still in progress.
        var solving = Run(vm.SolveCommand);
        Assert.True(vm.IsBusy);
        vm.CancelCommand.Execute(null);
        await solving;

        Assert.Equal("Решение отменено.", vm.Status);
        Assert.Equal("", vm.Answer);
        Assert.False(vm.IsBusy);
        Assert.False(vm.ExportCommand.CanExecute(null));
        Assert.True(vm.SolveCommand.CanExecute(null));
    }

    [Fact]
    public async Task UnpaidSolveIsToldToTopUpAndTheSameRequestRunsAfterCredit()
    {
        // Starts with zero ballots, so the first solve is refused with a warning. The second run,
        // after crediting 10, reuses the same view model and the same Problem.
        var (host, email, vm) = await SolveScreenAsync(0);
        using var _h = host;
        vm.Problem = Problem;
        await Run(vm.SolveCommand);

        Assert.Equal("Недостаточно баллов. Пополните баланс и повторите запрос.", vm.Status);
        Assert.Equal("", vm.Answer);
        Assert.Contains("ShowWarning", host.Fake.Calls);
        Assert.False(vm.ExportCommand.CanExecute(null));

        await server.CreditAsync(email, 10);
        await Run(vm.SolveCommand);
        Assert.Equal("15", vm.Answer);
    }

    [Fact]
    public async Task ProblemEditedAfterRefusalIsTheOneSolved()
    {
        var (host, email, vm) = await SolveScreenAsync(0);
        using var _h = host;
        vm.Problem = Problem;
        await Run(vm.SolveCommand);

        // After the refusal, the edited text must be the one sent. 2+3 gives 5, which differs from
        // the original 15.
        vm.Problem = "Найдите значение выражения 2+3";
        await server.CreditAsync(email, 10);
        await Run(vm.SolveCommand);
        Assert.Equal("5", vm.Answer);
    }

    [Fact]
    public async Task DocumentWithoutTextIsNotAttached()
    {
        var (host, _, vm) = await SolveScreenAsync(0);
        using var _h = host;
        vm.Problem = "Моё условие";
        var dir = TestEnvironment.NewDirectory();
        var legacy = Path.Combine(dir, "задача.doc");
        // A plain-text file with the legacy .doc extension is expected to fail to attach.
        File.WriteAllText(legacy, "старый формат");
        Assert.False(await AttachAsync(host, vm, legacy));
        // A DOCX with no paragraphs has no text, so its length check fails.
        Assert.False(await AttachAsync(host, vm, Docx(Path.Combine(dir, "пусто.docx"), "Arial")));
        Assert.Equal("Моё условие", vm.Problem);
    }

    /// <summary>
    /// Six Arial paragraphs stand in for a coursework. They include headings in capitals and one
    /// reference line, and are used as input for the local check and the auto-fix.
    /// </summary>
    private static string Work(string dir) => Docx(Path.Combine(dir, "курсовая.docx"), "Arial",
        "ВВЕДЕНИЕ", "Актуальность темы определяется ростом малого бизнеса в регионе.", "ЗАКЛЮЧЕНИЕ", "Цели работы достигнуты.", "СПИСОК ЛИТЕРАТУРЫ", "1. Иванов И. И. Экономика региона. М., 2020.");

    /// <summary>
    /// Opens the coursework through OpenCommand with the file dialog fake, so every pre-submission
    /// test starts from a document that has already been checked.
    /// </summary>
    private async Task<(DesktopHost Host, string Email, PreSubmissionViewModel Check)> OpenedAsync(int ballots)
    {
        var (host, email) = await server.SignedInAsync();
        if (ballots > 0) await server.CreditAsync(email, ballots);
        var vm = host.Get<PreSubmissionViewModel>();
        var path = Work(TestEnvironment.NewDirectory());
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { path };
        await Run(vm.OpenCommand);
        return (host, email, vm);
    }

    [Fact]
    public async Task OpenedDocxIsCheckedLocally()
    {
        var (host, _, vm) = await OpenedAsync(0);
        using var _h = host;

        Assert.EndsWith("курсовая.docx", vm.Path);
        Assert.StartsWith("Проверка завершена", vm.Status);
        Assert.Contains(vm.Findings, f => f.Code == "font" && f.CanFix);
        Assert.Contains(vm.Findings, f => f.Code == "margins" && f.CanFix);
        Assert.Contains(vm.Findings, f => f.Code == "section" && f.Message.Contains("Введение"));
        Assert.True(vm.FixCommand.CanExecute(null));
        // Export stays disabled until a fixed version exists.
        Assert.False(vm.ExportCommand.CanExecute(null));
        Assert.Equal(0, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!)); // бесплатно
    }

    [Fact]
    public async Task AutoFixGoesThroughTheServerAndTheFixedDocxIsSaved()
    {
        var (host, _, vm) = await OpenedAsync(20);
        using var _h = host;
        string? asked = null;
        // Records the confirmation text and agrees, so the fix goes on to the server.
        host.Fake.Answers["ShowConfirmationAsync"] = a => { asked = (string)a[0]!; return true; };

        await Run(vm.FixCommand);

        Assert.Contains("баллов", asked);
        Assert.StartsWith("Новая версия готова. Исправлено", vm.Status);
        Assert.DoesNotContain(vm.Findings, f => f.Code is "font" or "margins" && f.CanFix);
        // The charge is derived from the balance drop from 20 ballots, and the status must report
        // that same number.
        var charged = 20 - await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!);
        Assert.Contains($"Списано {charged} баллов", vm.Status);

        var fixedPath = Path.Combine(TestEnvironment.NewDirectory(), "исправлено.docx");
        host.Fake.Answers["SaveFileDialogAsync"] = _ => fixedPath;
        await Run(vm.ExportCommand);
        Assert.Equal("Исправленный DOCX сохранён.", vm.Status);
        Assert.Equal(FileGenerationOutcome.Succeeded, vm.FileStatus!.Outcome);
        Assert.Contains("Актуальность темы", Text(fixedPath));
        // The saved file is audited again on its own, so the check proves the fixes are in the
        // file and not only in vm.Findings.
        var audit = await PreSubmissionAuditor.InspectAsync(fixedPath);
        Assert.DoesNotContain(audit.Findings, f => f.Code is "font" or "font_size" or "margins" && f.CanFix);
    }

    [Fact]
    public async Task UnpaidOrDeclinedFixChangesNothing()
    {
        var (host, _, vm) = await OpenedAsync(0);
        using var _h = host;

        await Run(vm.FixCommand); // подтверждение не дано (двойник отвечает «нет»)
        Assert.Equal("Исправление отменено. Документ не изменён.", vm.Status);
        Assert.False(vm.ExportCommand.CanExecute(null));

        // Confirming with zero ballots must still be refused, and the fixable font finding must
        // remain.
        host.Fake.Answers["ShowConfirmationAsync"] = _ => true;
        await Run(vm.FixCommand);
        Assert.StartsWith("Исправление не выполнено. Проверьте баланс", vm.Status);
        Assert.False(vm.ExportCommand.CanExecute(null));
        Assert.Contains(vm.Findings, f => f.Code == "font" && f.CanFix);
    }

    [Fact]
    public async Task FileThatIsNotDocxIsRefused()
    {
        var (host, _) = await server.SignedInAsync();
        using var _h = host;
        var vm = host.Get<PreSubmissionViewModel>();
        var path = Path.Combine(TestEnvironment.NewDirectory(), "работа.docx");
        // Plain text behind a .docx extension is not a valid Word package, so opening it must fail
        // and leave no findings.
        File.WriteAllText(path, "это не документ Word");
        host.Fake.Answers["OpenFileDialogAsync"] = _ => new[] { path };

        await Run(vm.OpenCommand);

        Assert.Equal("Не удалось проверить DOCX. Проверьте формат, размер и доступность файла.", vm.Status);
        Assert.Empty(vm.Findings);
        Assert.False(vm.FixCommand.CanExecute(null));
    }
}

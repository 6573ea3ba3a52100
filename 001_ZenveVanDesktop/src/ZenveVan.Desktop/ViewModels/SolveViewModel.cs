/*
 * Backs the problem-solving screen. The user enters a problem and picks a discipline, detail level
 * and tier, and SolveAsync sends them as a GenerationRequest to the workflow orchestrator with a
 * cancellation token. A successful result fills Answer, Solution and Explanation and keeps the
 * path of the generated DOCX, which ExportAsync later copies to a file chosen in a save dialog. A
 * failure, a cancellation or an exception clears the output, so an earlier result is not left on
 * screen. The commands do not observe IsBusy, Problem or the stored DOCX path themselves, so
 * RefreshCommands must run whenever those change.
 */
using System.Windows.Input;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Export;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels;

public sealed partial class SolveViewModel : ViewModelBase, IDisposable
{
    private readonly IWorkflowOrchestrator _workflow;
    private readonly IUserNotificationService _notifications;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Exists only while a solve is running: SolveAsync creates it, then disposes and nulls it in
    /// its finally block, so CancelCommand and Dispose do nothing when idle.
    /// </summary>
    private CancellationTokenSource? _source;
    /// <summary>
    /// Path of the DOCX from the last successful solve. It is null before any solve and after
    /// ClearOutput, and while it is null ExportCommand is disabled.
    /// </summary>
    private string? _docx;
    private string _problem = string.Empty;
    private string _discipline = "Другое";
    private string _detail = "normal";
    private bool _busy;
    private string _status = string.Empty;
    private string _answer = string.Empty;
    private string _solution = string.Empty;
    private string _explanation = string.Empty;
    public IReadOnlyList<string> Disciplines { get; } = new[]
    {
        "Математика", "Высшая математика", "Экономика",
        "Статистика", "Вероятность", "Физика",
        "Информатика", "Другое"
    };
    public GenerationTierChoice SelectedTier { get; set; } = GenerationTierChoice.All[0];

    public SolveViewModel(IWorkflowOrchestrator workflow, IUserNotificationService notifications,
        IDialogService dialogs, IClientClipboard clipboard)
    {
        _workflow = workflow;
        _notifications = notifications;
        _dialogs = dialogs;
        // Solving is allowed only when idle and the problem text is not blank. The Problem and
        // IsBusy setters call RefreshCommands so that this check runs again.
        SolveCommand = new AsyncRelayCommand(SolveAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Problem));
        CancelCommand = new RelayCommand<object?>(_ => _source?.Cancel());
        CopyCommand = new RelayCommand<object?>(_ =>
            clipboard.SetText($"Ответ\n{Answer}\nРешение\n{Solution}\nОбъяснение\n{Explanation}"),
            _ => !string.IsNullOrEmpty(Answer));
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => _docx is not null && !IsBusy);
    }

    public IReadOnlyList<SolveDetailChoice> Details => SolveDetailChoice.All;

    public SolveDetailChoice SelectedDetail
    {
        // DetailLevel must equal the Code of an entry in SolveDetailChoice.All, otherwise First
        // throws InvalidOperationException.
        get => Details.First(x => x.Code == DetailLevel);
        set
        {
            // A null coming from the view is ignored, so the current level is kept.
            if (value != null) DetailLevel = value.Code;
        }
    }

    public IReadOnlyList<GenerationTierChoice> Tiers => GenerationTierChoice.All;

    public string Problem
    {
        get => _problem;
        set { Set(ref _problem, value); RefreshCommands(); }
    }

    public string Discipline { get => _discipline; set => Set(ref _discipline, value); }

    public string DetailLevel
    {
        get => _detail;
        // SelectedDetail is derived from DetailLevel, so its change is raised here as well.
        set { Set(ref _detail, value); OnPropertyChanged(nameof(SelectedDetail)); }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Answer { get => _answer; private set => Set(ref _answer, value); }
    public string Solution { get => _solution; private set => Set(ref _solution, value); }
    public string Explanation { get => _explanation; private set => Set(ref _explanation, value); }
    public bool IsBusy { get => _busy; private set { Set(ref _busy, value); RefreshCommands(); } }
    public ICommand SolveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand ExportCommand { get; }

    private async Task SolveAsync()
    {
        IsBusy = true;
        Status = "Генерирую решение…";
        _source = new CancellationTokenSource();
        // The inputs are captured once here, so edits made while the request runs do not affect
        // it.
        var request = new GenerationRequest(Problem, Discipline, DetailLevel, SelectedTier.Code);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound properties below
            // are set on the UI thread.
            var result = await _workflow.SolveWithBillingAsync(request, _source.Token)
                .ConfigureAwait(true);
            if (!result.Succeeded)
            {
                var (_, main) = ApiErrorMessages.FromResult(result);
                Status = main;
                ClearOutput();
                await _notifications.ShowGenerationResultAsync(result).ConfigureAwait(true);
                return;
            }
            // Content is treated as non-null whenever Succeeded is true.
            var p = result.Content!;
            Answer = p.Answer;
            Solution = p.Solution;
            Explanation = p.QualityExplanation;
            Status = "Готово: " + p.Verification.Status;
            // _docx is assigned before the finally block sets IsBusy to false. That setter calls
            // RefreshCommands, which then enables ExportCommand.
            _docx = result.ArtifactPath;
        }
        catch (OperationCanceledException)
        {
            Status = "Решение отменено.";
            ClearOutput();
        }
        catch (Exception)
        {
            Status = ApiErrorMessages.Unexpected;
            ClearOutput();
        }
        finally
        {
            // Nulling the field after disposal makes a later CancelCommand or Dispose a no-op
            // instead of touching a disposed source.
            _source.Dispose();
            _source = null;
            IsBusy = false;
        }
    }

    public FileGenerationStatus? FileStatus { get; private set; }

    /// <summary>
    /// Each save replaces FileStatus with a new tracker and returns the task of its SaveAsync.
    /// </summary>
    public Task SaveResultFileAsync(string path, Func<Task> save)
    {
        FileStatus = new FileGenerationStatus("Решение задачи DOCX", "Подготовка и проверка файла…");
        return FileStatus.SaveAsync(path, save);
    }

    private async Task ExportAsync()
    {
        // Takes a local copy so that a ClearOutput during the awaits below does not change which
        // file gets copied.
        var source = _docx;
        // Returns silently when there is no result or when its file no longer exists.
        if (source is null || !File.Exists(source)) return;
        var path = await _dialogs.SaveFileDialogAsync("Документ Word|*.docx", "Zalsalia-Solve.docx");
        // A null path means the user dismissed the dialog.
        if (path is null) return;
        try
        {
            await SaveResultFileAsync(path, () => GeneratedFile.CopyDocxAsync(source, path));
            Status = "DOCX сохранён.";
        }
        catch (Exception ex) when (ex is InvalidDataException or OpenXmlPackageException)
        {
            Status = "Исходный DOCX повреждён. Сохраните решение с формулами или скопируйте текст.";
        }
        catch (IOException)
        {
            Status = "Не удалось сохранить файл. Проверьте путь и закройте открытый документ.";
        }
        catch (UnauthorizedAccessException)
        {
            Status = "Нет доступа к выбранной папке.";
        }
    }

    /// <summary>Убирает прежний ответ и его DOCX, чтобы неуспешный запуск не показывал старый результат.</summary>
    public void ClearOutput()
    {
        Answer = Solution = Explanation = string.Empty;
        _docx = null;
        RefreshCommands();
    }

    /// <summary>
    /// The commands are exposed as ICommand, so these casts are needed to reach
    /// RaiseCanExecuteChanged.
    /// </summary>
    private void RefreshCommands()
    {
        (SolveCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CopyCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only cancels a running solve. The token source itself is disposed by the finally block in
    /// SolveAsync.
    /// </summary>
    public void Dispose() => _source?.Cancel();
}

/*
 * Lets the user attach a document, sends its extracted text for analysis and shows the returned
 * summary and six lists, which can then be exported to Markdown or DOCX. Control goes from
 * BrowseFileAsync to ApplyAttachedDocumentAsync, which stores the text and character count and
 * drops any earlier result. AnalyzeAsync then builds the request from that text and calls the
 * orchestrator. ApplyResult stores the result and refills the collections. Both exports read
 * `_result`, and `_lastSessionId` gates the defense-prep navigation. Whenever the inputs to
 * command availability change, RaiseTaskCommandStates must be called so the UI re-queries them.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class DocumentAnalysisViewModel : AssistantTaskViewModelBase
{
    /// <summary>
    /// Passed to AttachFromPathAsync with every path; the service returns the preview text
    /// separately from the full PlainText.
    /// </summary>
    private const int PreviewLimit = ZENVEVAN.Core.Documents.DocumentAttachConstants.DefaultPreviewCharacterLimit;
    private readonly IDialogService _dialogs;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly AssistantNavigationState _navigationState;
    private string? _selectedFilePath;
    private string _previewText = string.Empty;
    /// <summary>
    /// Full extracted text of the attached file, sent as the request body by BuildRequest; it is
    /// reset to empty when an attach fails.
    /// </summary>
    private string _plainText = string.Empty;
    /// <summary>
    /// Character count reported by the attach service. CanAnalyze requires at least 500, and 0
    /// switches CharCountLabel to the "no file" text.
    /// </summary>
    private int _charCount;
    private bool _hasResult;
    /// <summary>
    /// Last successful analysis. It is null until AnalyzeAsync succeeds and becomes null again when
    /// a new file is attached; both exports return early while it is null.
    /// </summary>
    private DocumentAnalysisResult? _result;
    /// <summary>
    /// Session id from the last successful response. It enables OpenDefensePrepCommand and is
    /// handed to navigation.
    /// </summary>
    private Guid? _lastSessionId;

    public DocumentAnalysisViewModel(
        IDialogService dialogs,
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        AssistantNavigationState navigationState,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base(notifications, analytics, errorHandler, "winui", "DocumentAnalysis", subscriptionAccess, subscriptionUi)
    {
        _dialogs = dialogs;
        _assistant = assistant;
        _documentAttach = documentAttach;
        _navigationState = navigationState;

        ThesisItems = new ObservableCollection<string>();
        StrengthsItems = new ObservableCollection<string>();
        WeaknessesItems = new ObservableCollection<string>();
        RemarksItems = new ObservableCollection<string>();
        SuggestionsItems = new ObservableCollection<string>();
        TeacherQuestionsItems = new ObservableCollection<string>();

        BrowseFileCommand = new AsyncRelayCommand(BrowseFileAsync);
        // Can-execute reads CanAnalyze, so the command only re-evaluates when
        // RaiseTaskCommandStates raises it.
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => CanAnalyze);
        // Started without awaiting so construction does not block; the returned task is discarded.
        _ = RefreshSubscriptionAccessAsync();
        // Both export commands are enabled only while HasResult is true; the HasResult setter
        // re-raises their state.
        ExportMarkdownCommand = new AsyncRelayCommand(ExportMarkdownAsync, () => HasResult);
        ExportDocxCommand = new AsyncRelayCommand(ExportDocxAsync, () => HasResult);
        // RaiseTaskCommandStates does not cover this command, so AnalyzeAsync raises its
        // CanExecuteChanged itself after storing `_lastSessionId`.
        OpenDefensePrepCommand = new RelayCommand(OpenDefensePrep, () => _lastSessionId.HasValue);
    }

    public ObservableCollection<string> ThesisItems { get; }

    public ObservableCollection<string> StrengthsItems { get; }

    public ObservableCollection<string> WeaknessesItems { get; }

    public ObservableCollection<string> RemarksItems { get; }

    public ObservableCollection<string> SuggestionsItems { get; }

    public ObservableCollection<string> TeacherQuestionsItems { get; }

    public string? SelectedFilePath
    {
        get => _selectedFilePath;
        private set => SetProperty(ref _selectedFilePath, value);
    }

    public string PreviewText
    {
        get => _previewText;
        private set => SetProperty(ref _previewText, value);
    }

    /// <summary>
    /// Alias over the base IsTaskRunning flag, so the base class and the bindings share one running
    /// state.
    /// </summary>
    public bool IsAnalyzing
    {
        get => IsTaskRunning;
        private set => IsTaskRunning = value;
    }

    /// <summary>
    /// The base flag changes without notifying IsAnalyzing, so it is raised here on every change.
    /// </summary>
    protected override void OnTaskRunningChanged()
    {
        OnPropertyChanged(nameof(IsAnalyzing));
    }

    public bool HasResult
    {
        get => _hasResult;
        private set
        {
            // SetProperty returns true only when the value actually changes, so commands are
            // re-queried only on a real transition.
            if (SetProperty(ref _hasResult, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    /// <summary>
    /// True only after a successful attach, because ClearAttachedDocument sets the path back to
    /// null.
    /// </summary>
    public bool HasPreview => !string.IsNullOrWhiteSpace(SelectedFilePath);

    public string Summary => _result?.Summary ?? string.Empty;

    /// <summary>
    /// N0 adds group separators in the current culture, e.g. 12345 becomes "12,345" or "12 345".
    /// </summary>
    public string CharCountLabel =>
        _charCount > 0
            ? $"{_charCount:N0} символов"
            : "Файл не выбран";

    /// <summary>
    /// All four conditions must hold, e.g. a 499-character file keeps analysis disabled even with
    /// an active subscription.
    /// </summary>
    public bool CanAnalyze => _charCount >= 500 && !IsAnalyzing && !IsEstimating && Subscription.CanRun();

    public ICommand BrowseFileCommand { get; }

    public ICommand AnalyzeCommand { get; }

    public ICommand ExportMarkdownCommand { get; }

    public ICommand ExportDocxCommand { get; }

    public ICommand OpenDefensePrepCommand { get; }

    private async Task BrowseFileAsync()
    {
        // A cancelled dialog may give null or an empty list; FirstOrDefault yields null in both
        // cases and the current document is kept.
        var paths = await _dialogs.OpenFileDialogAsync(_documentAttach.OpenFileDialogFilter);
        var path = paths?.FirstOrDefault();
        if (path is null)
        {
            return;
        }

        await ApplyAttachedDocumentAsync(path).ConfigureAwait(true);
    }

    private async Task ApplyAttachedDocumentAsync(string path)
    {
        try
        {
            var attach = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            // On failure a warning is shown only when the service supplied a non-blank message.
            // The attachment is cleared either way, so stale text cannot be analyzed.
            if (!attach.Success)
            {
                if (!string.IsNullOrWhiteSpace(attach.UserMessage))
                {
                    Notifications.ShowWarning(attach.UserMessage);
                }

                ClearAttachedDocument();
                return;
            }

            // A new document invalidates the previous analysis, so the result, its flag and all
            // six lists are reset before notifications go out.
            SelectedFilePath = attach.FilePath;
            _plainText = attach.PlainText;
            _charCount = attach.CharCount;
            PreviewText = attach.PreviewText;
            HasResult = false;
            _result = null;
            ClearResultCollections();
            // Summary, CharCountLabel and HasPreview are computed, so they need explicit change
            // notifications.
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(CharCountLabel));
            OnPropertyChanged(nameof(HasPreview));
            RaiseTaskCommandStates();
        }
        catch (Exception ex)
        {
            // A read exception leaves the previous attachment in place and goes to the base error
            // handler with a user-facing message.
            await HandleTaskErrorAsync(ex, "Не удалось прочитать файл").ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Resetting `_charCount` to 0 makes CanAnalyze false; the final call pushes that state to the
    /// Analyze command.
    /// </summary>
    private void ClearAttachedDocument()
    {
        SelectedFilePath = null;
        PreviewText = string.Empty;
        _plainText = string.Empty;
        _charCount = 0;
        OnPropertyChanged(nameof(CharCountLabel));
        OnPropertyChanged(nameof(HasPreview));
        RaiseTaskCommandStates();
    }

    private async Task AnalyzeAsync()
    {
        // When the base access check fails, nothing else runs and IsAnalyzing stays false.
        if (!EnsureSubscriptionAccessBeforeRun())
        {
            return;
        }

        // The flag is set before the try block so the finally always clears it. While it is set,
        // CanAnalyze is false, which blocks a second concurrent run.
        IsAnalyzing = true;
        // Start time for the duration reported in the completion event.
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                Analytics, AssistantTaskType.DocumentAnalysis, ClientId).ConfigureAwait(true);
            // file_type is the extension without its dot, e.g. "thesis.docx" gives "docx". With no
            // path, ".txt" gives "txt".
            await AssistantTaskAnalytics.TrackStartedAsync(
                Analytics,
                "assistant_analysis_started",
                AssistantTaskType.DocumentAnalysis.ToString(),
                ClientId,
                new Dictionary<string, string>
                {
                    ["file_type"] = Path.GetExtension(SelectedFilePath ?? ".txt").Trim('.'),
                    ["char_bucket"] = AssistantTaskAnalytics.GetCharBucket(_charCount),
                }).ConfigureAwait(true);

            var request = BuildRequest();
            var response = await _assistant.RunDocumentAnalysisAsync(request).ConfigureAwait(true);
            // A false Success flag or a null Result both count as failure: the failure is tracked,
            // the error shown, and the finally resets the running flag.
            if (!response.Success || response.Result is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    Analytics,
                    "assistant_analysis_failed",
                    AssistantTaskType.DocumentAnalysis.ToString(),
                    ClientId,
                    response.ErrorMessage).ConfigureAwait(true);
                Notifications.ShowError(MapError(response.ErrorMessage));
                return;
            }

            // The session id is stored before the command state is raised below, so defense prep
            // becomes available only after a successful run.
            _lastSessionId = response.SessionId;
            ApplyResult(response.Result);
            // Setting HasResult enables both export commands through RaiseTaskCommandStates.
            HasResult = true;
            (OpenDefensePrepCommand as RelayCommand)?.RaiseCanExecuteChanged();
            // Duration is whole milliseconds, e.g. a 2.5-second run reports 2500.
            await AssistantTaskAnalytics.TrackCompletedAsync(
                Analytics,
                "assistant_analysis_completed",
                AssistantTaskType.DocumentAnalysis.ToString(),
                ClientId,
                response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            Notifications.ShowSuccess("Анализ завершён.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Ошибка анализа документа").ConfigureAwait(true);
        }
        finally
        {
            // Runs after success, the failure return and any caught exception alike.
            IsAnalyzing = false;
        }
    }

    private void OpenDefensePrep()
    {
        // Guards direct invocation even though can-execute already requires a session id.
        if (!_lastSessionId.HasValue)
        {
            return;
        }

        _navigationState.OpenDefenseFromAnalysis(_lastSessionId.Value);
    }

    /// <summary>Статус отдельного File Generation Engine для экспорта.</summary>
    public FileGenerationStatus? FileStatus { get; private set; }

    private async Task ExportMarkdownAsync()
    {
        // Returns silently when no analysis is available; a cancelled save dialog returns the same
        // way.
        if (_result is null)
        {
            return;
        }

        var path = await _dialogs.SaveFileDialogAsync(
            "Markdown|*.md|Текст|*.txt",
            "analysis-result.md");
        if (path is null)
        {
            return;
        }

        try
        {
            // A new status object is created for each export, and SaveAsync receives the write as
            // a delegate so it runs the write itself.
            FileStatus = new FileGenerationStatus("Анализ документа Markdown", "Сохранение файла…");
            // The Markdown is built inside the delegate and written as UTF-8, which covers the
            // Cyrillic headings.
            await FileStatus.SaveAsync(path, () => File.WriteAllTextAsync(path, BuildExportMarkdown(), Encoding.UTF8));
            await AssistantTaskAnalytics.TrackExportAsync(
                Analytics, AssistantTaskType.DocumentAnalysis.ToString(), "markdown", ClientId).ConfigureAwait(true);
            Notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Не удалось экспортировать результат").ConfigureAwait(true);
        }
    }

    private async Task ExportDocxAsync()
    {
        if (_result is null)
        {
            return;
        }

        var path = await _dialogs.SaveFileDialogAsync(
            "Word|*.docx",
            "analysis-result.docx");
        if (path is null)
        {
            return;
        }

        try
        {
            FileStatus = new FileGenerationStatus("Анализ документа DOCX", "Формирование и проверка файла…");
            // The DOCX exporter receives the section list built by BuildExportSections.
            await FileStatus.SaveAsync(path, () => AssistantSimpleDocxExporter.ExportAsync(
                path, "Анализ документа", BuildExportSections()));
            await AssistantTaskAnalytics.TrackExportAsync(
                Analytics, AssistantTaskType.DocumentAnalysis.ToString(), "docx", ClientId).ConfigureAwait(true);
            Notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Не удалось экспортировать результат").ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Only the file name, not the full path, is sent; "document.txt" stands in when no path is
    /// set.
    /// </summary>
    private DocumentAnalysisRequest BuildRequest()
    {
        return new DocumentAnalysisRequest
        {
            PlainText = _plainText,
            FileName = string.IsNullOrWhiteSpace(SelectedFilePath)
                ? "document.txt"
                : Path.GetFileName(SelectedFilePath),
        };
    }

    private void ApplyResult(DocumentAnalysisResult result)
    {
        // The result is stored before Summary is raised so bindings read the new value. The
        // collections are refilled in place, so bound controls keep the same instances.
        _result = result;
        OnPropertyChanged(nameof(Summary));
        ReplaceCollection(ThesisItems, result.Thesis);
        ReplaceCollection(StrengthsItems, result.Strengths);
        ReplaceCollection(WeaknessesItems, result.Weaknesses);
        ReplaceCollection(RemarksItems, result.Remarks);
        ReplaceCollection(SuggestionsItems, result.Suggestions);
        ReplaceCollection(TeacherQuestionsItems, result.TeacherQuestions);
    }

    private void ClearResultCollections()
    {
        ThesisItems.Clear();
        StrengthsItems.Clear();
        WeaknessesItems.Clear();
        RemarksItems.Clear();
        SuggestionsItems.Clear();
        TeacherQuestionsItems.Clear();
    }

    private static void ReplaceCollection(ObservableCollection<string> target, IReadOnlyList<string> items)
    {
        // The target is cleared and then filled item by item, each Add raising its own change
        // notification.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The summary line is written even when empty, while list sections with no items are dropped
    /// by AppendSection.
    /// </summary>
    private string BuildExportMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Анализ документа");
        sb.AppendLine();
        sb.AppendLine("## Краткое содержание");
        sb.AppendLine(_result?.Summary);
        AppendSection(sb, "Основные тезисы", _result?.Thesis);
        AppendSection(sb, "Сильные стороны", _result?.Strengths);
        AppendSection(sb, "Слабые стороны", _result?.Weaknesses);
        AppendSection(sb, "Замечания", _result?.Remarks);
        AppendSection(sb, "Рекомендации", _result?.Suggestions);
        AppendSection(sb, "Вопросы преподавателя", _result?.TeacherQuestions);
        return sb.ToString();
    }

    /// <summary>
    /// All seven sections are passed to the exporter even when their lists are empty.
    /// </summary>
    private IReadOnlyList<AssistantReportSection> BuildExportSections()
    {
        return new List<AssistantReportSection>
        {
            new() { Heading = "Краткое содержание", Paragraph = _result?.Summary },
            new() { Heading = "Основные тезисы", Bullets = _result?.Thesis },
            new() { Heading = "Сильные стороны", Bullets = _result?.Strengths },
            new() { Heading = "Слабые стороны", Bullets = _result?.Weaknesses },
            new() { Heading = "Замечания", Bullets = _result?.Remarks },
            new() { Heading = "Рекомендации", Bullets = _result?.Suggestions },
            new() { Heading = "Вопросы преподавателя", Bullets = _result?.TeacherQuestions },
        };
    }

    private static void AppendSection(StringBuilder sb, string title, IReadOnlyList<string>? items)
    {
        // Null or empty lists add nothing. Otherwise the output is a blank line, the heading and
        // one bullet per item, e.g. ["A","B"] gives "## title", "- A", "- B".
        if (items is null || items.Count == 0)
        {
            return;
        }

        sb.AppendLine();
        sb.AppendLine($"## {title}");
        foreach (var item in items)
        {
            sb.AppendLine($"- {item}");
        }
    }

    /// <summary>
    /// "parse_failed" gets its own text. Other codes use the common mapping, except that its
    /// generic fallback text is replaced with an analysis-specific one.
    /// </summary>
    private static string MapError(string? code) =>
        code switch
        {
            "parse_failed" => "Не удалось разобрать ответ ИИ. Попробуйте снова.",
            _ => AssistantTaskAnalytics.MapCommonError(code) == "Не удалось выполнить задачу."
                ? "Не удалось выполнить анализ."
                : AssistantTaskAnalytics.MapCommonError(code),
        };

    /// <summary>
    /// CanAnalyze is computed, so it is raised along with the three async commands; the
    /// defense-prep command is handled separately.
    /// </summary>
    protected override void RaiseTaskCommandStates()
    {
        OnPropertyChanged(nameof(CanAnalyze));
        (AnalyzeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportMarkdownCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportDocxCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

/*
 * Drives a screen that builds defense-preparation material (committee questions, answers and three
 * speech texts) from one of three sources: an attached document, a completed plan-analysis
 * session, or a generation history entry. Navigation fills the source lists and may preselect an
 * analysis session handed over through the shared navigation state. Attaching a file extracts its
 * text and character count, which decide whether the File source is usable. PrepareAsync builds a
 * request from the current mode, sends it to the assistant orchestrator and spreads the result
 * into list collections and tab-selected text. Any change to source, run state, result or
 * subscription gate goes through RaiseCommandStates so the commands re-check whether they can run.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using System.Windows.Input;

namespace ZenveVan.Desktop.ViewModels.Assistant;

/// <summary>
/// Dispose only releases the subscription presenter, because it is the one member this view model
/// creates that needs disposing.
/// </summary>
public sealed class DefensePrepViewModel : ViewModelBase, IDisposable
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly IHistoryReadRepository _history;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private readonly AssistantNavigationState _navigationState;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Passed to AttachFromPathAsync as the preview length, so PreviewText is capped while the full
    /// extracted text is kept separately.
    /// </summary>
    const int PreviewLimit = DocumentAttachConstants.DefaultPreviewCharacterLimit;
    /// <summary>
    /// Holds the status object of the most recent DOCX export. ExportDocxAsync assigns it just
    /// before the save starts.
    /// </summary>
    public FileGenerationStatus? FileStatus { get; private set; }

    private DefensePrepSourceMode _sourceMode;
    private string? _selectedFilePath;
    private string _previewText = string.Empty;
    /// <summary>
    /// Character count of the attached text. Zero means no usable file. File mode needs at least
    /// 500 before a run is allowed.
    /// </summary>
    private int _charCount;
    /// <summary>
    /// Full extracted text that BuildRequest sends in File mode, unlike PreviewText, which is
    /// limited by PreviewLimit.
    /// </summary>
    private string _plainText = string.Empty;
    private bool _isRunning;
    private bool _hasResult;
    /// <summary>
    /// Last successful result. It stays null until the first success and is cleared when a new file
    /// is attached. It feeds ResultContent and the DOCX export.
    /// </summary>
    private DefensePrepResult? _result;
    private DefensePrepResultTab _selectedTab;
    private Guid? _selectedAnalysisSessionId;
    private int? _selectedHistoryId;
    private string _discipline = string.Empty;
    private string _workType = string.Empty;
    private DefensePrepRequest? _lastRequest;

    public DefensePrepViewModel(
        IDialogService dialogs,
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IHistoryReadRepository history,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        AssistantNavigationState navigationState,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        _dialogs = dialogs;
        _assistant = assistant;
        _documentAttach = documentAttach;
        _history = history;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        _navigationState = navigationState;
        // The gate is keyed by the feature name "DefensePrep". Its CanRun result is part of
        // CanPrepare.
        Subscription = new SubscriptionGatePresenter("DefensePrep", subscriptionAccess, subscriptionUi);
        QuestionItems = new ObservableCollection<string>();
        AnswerItems = new ObservableCollection<string>();
        AnalysisSessions = new ObservableCollection<AssistantSessionDto>();
        HistoryEntries = new ObservableCollection<GenerationHistoryEntry>();

        BrowseFileCommand = new AsyncRelayCommand(BrowseFileAsync);
        LoadSourcesCommand = new AsyncRelayCommand(LoadSourcesAsync);
        PrepareCommand = new AsyncRelayCommand(PrepareAsync, () => CanPrepare);
        // CanPrepare depends on Subscription.CanRun(), so a change to ShowRunButton must
        // re-evaluate the command states, or the buttons would keep their old enabled state.
        Subscription.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SubscriptionGatePresenter.ShowRunButton)) RaiseCommandStates(); };
        // The refresh is not awaited. The constructor returns at once, and the PropertyChanged
        // handler above updates the commands when the gate's state arrives.
        _ = Subscription.RefreshAsync();
        // Regenerate needs a valid source and an existing result. Export needs only a result.
        RegenerateCommand = new AsyncRelayCommand(RegenerateAsync, () => CanPrepare && HasResult);
        ExportDocxCommand = new AsyncRelayCommand(ExportDocxAsync, () => HasResult);
        SelectTabCommand = new RelayCommand<object?>(SelectTab);
    }

    public SubscriptionGatePresenter Subscription { get; }

    public void Dispose()
    {
        Subscription.Dispose();
    }

    public ObservableCollection<string> QuestionItems { get; }
    public ObservableCollection<string> AnswerItems { get; }
    public ObservableCollection<AssistantSessionDto> AnalysisSessions { get; }
    public ObservableCollection<GenerationHistoryEntry> HistoryEntries { get; }

    public DefensePrepSourceMode SourceMode
    {
        get => _sourceMode;
        set
        {
            // The three Is*Source flags are computed from SourceMode, so each is raised here.
            // HasValidSource applies a different rule per mode, so command states must be
            // recomputed too.
            if (SetProperty(ref _sourceMode, value))
            {
                OnPropertyChanged(nameof(IsFileSource));
                OnPropertyChanged(nameof(IsAnalysisSource));
                OnPropertyChanged(nameof(IsHistorySource));
                RaiseCommandStates();
            }
        }
    }

    public bool IsFileSource => SourceMode == DefensePrepSourceMode.File;
    public bool IsAnalysisSource => SourceMode == DefensePrepSourceMode.FromAnalysis;
    public bool IsHistorySource => SourceMode == DefensePrepSourceMode.FromHistory;

    public Guid? SelectedAnalysisSessionId
    {
        get => _selectedAnalysisSessionId;
        set
        {
            // In FromAnalysis mode a non-null session id is the whole source check, so selecting
            // or clearing one can enable or disable Prepare.
            if (SetProperty(ref _selectedAnalysisSessionId, value))
                RaiseCommandStates();
        }
    }

    public int? SelectedHistoryId
    {
        get => _selectedHistoryId;
        set
        {
            if (SetProperty(ref _selectedHistoryId, value))
                RaiseCommandStates();
        }
    }

    public string Discipline
    {
        get => _discipline;
        // Discipline and WorkType do not affect command state. They are copied into every request
        // whatever the source mode.
        set => SetProperty(ref _discipline, value);
    }

    public string WorkType
    {
        get => _workType;
        set => SetProperty(ref _workType, value);
    }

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

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // While true, CanPrepare is false, so Prepare and Regenerate cannot start a second run
            // at the same time.
            if (SetProperty(ref _isRunning, value))
                RaiseCommandStates();
        }
    }

    public bool HasResult
    {
        get => _hasResult;
        private set
        {
            // Gates both Regenerate and ExportDocx, so the commands are re-queried whenever it
            // flips.
            if (SetProperty(ref _hasResult, value))
                RaiseCommandStates();
        }
    }

    public DefensePrepResultTab SelectedTab
    {
        get => _selectedTab;
        private set
        {
            // Only the text and per-list flags are raised here. SelectTab raises ShowListResult
            // and ShowTextResult itself after assigning.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(ResultContent));
                OnPropertyChanged(nameof(ShowQuestions));
                OnPropertyChanged(nameof(ShowAnswers));
            }
        }
    }

    public string ResultContent
    {
        get
        {
            // Only the three speech tabs produce text. The Questions and Answers tabs fall to the
            // default and give an empty string, because those are shown through QuestionItems and
            // AnswerItems.
            return SelectedTab switch
            {
                DefensePrepResultTab.Speech1Min => _result?.Speech1Min ?? string.Empty,
                DefensePrepResultTab.Speech3Min => _result?.Speech3Min ?? string.Empty,
                DefensePrepResultTab.DefenseSpeech => _result?.DefenseSpeech ?? string.Empty,
                _ => string.Empty
            };
        }
    }

    public bool ShowListResult =>
        SelectedTab is DefensePrepResultTab.Questions or DefensePrepResultTab.Answers;

    public bool ShowTextResult => !ShowListResult;

    public bool ShowQuestions => SelectedTab == DefensePrepResultTab.Questions;
    public bool ShowAnswers => SelectedTab == DefensePrepResultTab.Answers;

    /// <summary>
    /// N0 groups digits by the current culture and drops decimals, so a count of 12345 shows as
    /// 12,345 or 12 345 depending on culture.
    /// </summary>
    public string CharCountLabel => _charCount > 0
        ? $"{_charCount:N0} символов"
        : "Источник не выбран";

    public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewText);

    public bool CanPrepare => HasValidSource && !IsRunning && Subscription.CanRun();

    /// <summary>
    /// Each mode has its own rule. In File mode a 499-character document gives false and a
    /// 500-character one gives true. An enum value not listed gives false.
    /// </summary>
    private bool HasValidSource =>
        SourceMode switch
        {
            DefensePrepSourceMode.File => _charCount >= 500,
            DefensePrepSourceMode.FromAnalysis => SelectedAnalysisSessionId is not null,
            DefensePrepSourceMode.FromHistory => SelectedHistoryId is not null,
            _ => false
        };

    public ICommand BrowseFileCommand { get; }
    public ICommand LoadSourcesCommand { get; }
    public ICommand PrepareCommand { get; }
    public ICommand RegenerateCommand { get; }
    public ICommand ExportDocxCommand { get; }
    public ICommand SelectTabCommand { get; }

    public async Task OnNavigatedToAsync()
    {
        // The handed-over session id is used once and then cleared from the shared state, so a
        // later visit does not reselect it.
        if (_navigationState.DefenseSourceSessionId is { } sessionId)
        {
            SourceMode = DefensePrepSourceMode.FromAnalysis;
            SelectedAnalysisSessionId = sessionId;
            _navigationState.ClearDefenseSource();
        }

        // Source lists are reloaded on every navigation, whether or not a session was handed over.
        await LoadSourcesAsync().ConfigureAwait(true);
    }

    private async Task BrowseFileAsync()
    {
        // Only the first chosen path is used. A cancelled dialog (null or empty result) leaves the
        // current attachment untouched.
        var paths = await _dialogs.OpenFileDialogAsync(_documentAttach.OpenFileDialogFilter).ConfigureAwait(true);
        var path = paths?.FirstOrDefault();
        if (path is null)
            return;

        await ApplyAttachedDocumentAsync(path).ConfigureAwait(true);
    }

    private async Task ApplyAttachedDocumentAsync(string path)
    {
        try
        {
            var extracted = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            // On failure any earlier attachment is cleared, so its text cannot be sent with a
            // later run. A warning is shown only when the service supplied a message.
            if (!extracted.Success)
            {
                if (!string.IsNullOrWhiteSpace(extracted.UserMessage))
                    _notifications.ShowWarning(extracted.UserMessage);

                ClearAttachedDocument();
                return;
            }

            // A successful attach switches to File mode and drops any earlier result, so output
            // from another source is not shown next to the new document. Setting HasResult false
            // also disables export and regenerate.
            SourceMode = DefensePrepSourceMode.File;
            SelectedFilePath = extracted.FilePath;
            _plainText = extracted.PlainText;
            _charCount = extracted.CharCount;
            PreviewText = extracted.PreviewText;
            HasResult = false;
            _result = null;
            ClearResultCollections();
            OnPropertyChanged(nameof(CharCountLabel));
            OnPropertyChanged(nameof(HasPreview));
            RaiseCommandStates();
        }
        catch (Exception ex)
        {
            // On an exception the previous attachment fields stay as they were, since nothing is
            // cleared in this path.
            await _errorHandler.HandleAsync(ex, "Не удалось прочитать файл").ConfigureAwait(true);
        }
    }

    private void ClearAttachedDocument()
    {
        SelectedFilePath = null;
        PreviewText = string.Empty;
        _plainText = string.Empty;
        _charCount = 0;
        OnPropertyChanged(nameof(CharCountLabel));
        OnPropertyChanged(nameof(HasPreview));
        RaiseCommandStates();
    }

    private async Task LoadSourcesAsync()
    {
        try
        {
            // Asks for page 1 with 30 plan-analysis sessions and keeps only completed ones, so the
            // list can hold fewer than 30.
            var analyses = await _assistant
                .GetSessionsAsync(AssistantTaskType.PlanAnalysis, 1, 30)
                .ConfigureAwait(true);

            AnalysisSessions.Clear();
            foreach (var item in analyses.Items.Where(s => s.Status == AssistantSessionStatus.Completed))
                AnalysisSessions.Add(item);

            // Every history entry is loaded and then the 30 newest by Timestamp are kept. If this
            // call throws, HistoryEntries keeps its old contents while AnalysisSessions is already
            // refreshed.
            var history = await _history.GetAllAsync().ConfigureAwait(true);
            HistoryEntries.Clear();
            foreach (var entry in history.OrderByDescending(h => h.Timestamp).Take(30))
                HistoryEntries.Add(entry);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить источники").ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Regenerate builds a fresh request from the current selections through PrepareAsync.
    /// </summary>
    private Task RegenerateAsync() => PrepareAsync();

    private async Task PrepareAsync()
    {
        // The gate is checked again at run time, not only through the command predicate.
        if (!Subscription.CanRun())
            return;

        IsRunning = true;
        // Start time for the duration_ms metric. For example, a run of 2.5 seconds is reported as
        // 2500.
        var started = DateTime.UtcNow;
        try
        {
            var request = BuildRequest();
            _lastRequest = request;
            await _analytics.TrackAsync("assistant_defense_started",
                new Dictionary<string, string> { ["source"] = SourceMode.ToString(), ["client"] = "winui" })
                .ConfigureAwait(true);

            var taskResult = await _assistant.RunDefensePrepAsync(request).ConfigureAwait(true);
            // A failed or empty result shows a mapped error and returns. _result and HasResult are
            // left unchanged, so any earlier output stays visible. The finally block still resets
            // IsRunning.
            if (!taskResult.Success || taskResult.Result is null)
            {
                _notifications.ShowError(MapError(taskResult.ErrorMessage));
                return;
            }

            ApplyResult(taskResult.Result);
            // Set after ApplyResult so the collections are filled before the commands that depend
            // on a result become enabled.
            HasResult = true;

            await _analytics.TrackAsync("assistant_defense_completed",
                new Dictionary<string, string>
                {
                    ["cost"] = taskResult.ChargedBallots.ToString(),
                    ["duration_ms"] = ((int)(DateTime.UtcNow - started).TotalMilliseconds).ToString(),
                    ["client"] = "winui"
                }).ConfigureAwait(true);

            _notifications.ShowSuccess("Подготовка к защите завершена.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка подготовки к защите").ConfigureAwait(true);
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async Task ExportDocxAsync()
    {
        if (_result is null)
            return;

        var pickedPath = await _dialogs.SaveFileDialogAsync("Word|*.docx", "defense-prep.docx");
        if (pickedPath is null)
            return;

        try
        {
            var status = new FileGenerationStatus("Подготовка к защите DOCX", "Формирование и проверка файла…");
            FileStatus = status;
            // The exporter runs inside the status object's save. Sections are built from _result
            // when the delegate is invoked.
            await status.SaveAsync(pickedPath, () =>
                AssistantSimpleDocxExporter.ExportAsync(pickedPath, "Подготовка к защите", BuildExportSections()));
            await _analytics.TrackAsync("assistant_export_docx",
                new Dictionary<string, string>
                {
                    ["task_type"] = "defense_prep",
                    ["format"] = "docx",
                    ["client"] = "winui"
                }).ConfigureAwait(true);
            _notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось экспортировать результат").ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Only the fields of the current mode are set. In File mode the bare file name is sent, or
    /// "document.txt" when no path is known.
    /// </summary>
    private DefensePrepRequest BuildRequest()
    {
        var request = new DefensePrepRequest
        {
            Discipline = Discipline,
            WorkType = WorkType
        };

        switch (SourceMode)
        {
            case DefensePrepSourceMode.File:
                request.PlainText = _plainText;
                request.FileName = string.IsNullOrWhiteSpace(SelectedFilePath)
                    ? "document.txt"
                    : System.IO.Path.GetFileName(SelectedFilePath);
                break;
            case DefensePrepSourceMode.FromAnalysis:
                request.SourceSessionId = SelectedAnalysisSessionId;
                break;
            case DefensePrepSourceMode.FromHistory:
                request.GenerationHistoryId = SelectedHistoryId;
                break;
        }

        return request;
    }

    private void ApplyResult(DefensePrepResult result)
    {
        _result = result;
        // Each collection is cleared and refilled, so bound lists update through collection-change
        // events rather than by swapping instances.
        ReplaceCollection(QuestionItems, result.Questions);
        ReplaceCollection(AnswerItems, result.Answers);
        OnPropertyChanged(nameof(ResultContent));
        OnPropertyChanged(nameof(ShowListResult));
        OnPropertyChanged(nameof(ShowTextResult));
    }

    private void ClearResultCollections()
    {
        QuestionItems.Clear();
        AnswerItems.Clear();
    }

    private void SelectTab(object? parameter)
    {
        // Accepts the enum itself or its name as a string, matched case-insensitively, so
        // "speech3min" selects Speech3Min. Any other parameter leaves the tab unchanged, but the
        // visibility flags are still raised.
        if (parameter is DefensePrepResultTab tab)
            SelectedTab = tab;
        else if (parameter is string key && Enum.TryParse<DefensePrepResultTab>(key, true, out var parsed))
            SelectedTab = parsed;

        OnPropertyChanged(nameof(ShowListResult));
        OnPropertyChanged(nameof(ShowTextResult));
        OnPropertyChanged(nameof(ShowQuestions));
        OnPropertyChanged(nameof(ShowAnswers));
    }

    /// <summary>
    /// Sections come in a fixed order: questions and answers as bullet lists, then the three
    /// speeches as paragraphs. With no result, each section's content is null.
    /// </summary>
    private IReadOnlyList<AssistantReportSection> BuildExportSections()
    {
        return new List<AssistantReportSection>
        {
            new()
            {
                Heading = "Вопросы комиссии",
                Bullets = _result?.Questions
            },
            new()
            {
                Heading = "Ответы",
                Bullets = _result?.Answers
            },
            new()
            {
                Heading = "Выступление 1 мин",
                Paragraph = _result?.Speech1Min
            },
            new()
            {
                Heading = "Выступление 3 мин",
                Paragraph = _result?.Speech3Min
            },
            new()
            {
                Heading = "Защитная речь",
                Paragraph = _result?.DefenseSpeech
            }
        };
    }

    private static void ReplaceCollection(ObservableCollection<string> target, IReadOnlyList<string> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// Turns the orchestrator's error codes into user messages. A null or unknown code gives the
    /// generic failure text.
    /// </summary>
    private static string MapError(string? code) =>
        code switch
        {
            "subscription_required" => "Для этой функции нужна подписка Student или Student+.",
            "subscription_limit_reached" => "Лимит использования подписки исчерпан.",
            "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
            "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
            "invalid_input" => "Не удалось получить текст из выбранного источника.",
            "parse_failed" => "Не удалось разобрать ответ ИИ. Попробуйте снова.",
            _ => "Не удалось выполнить подготовку."
        };

    /// <summary>
    /// CanPrepare is raised for bindings that read it directly. The three async commands re-query
    /// their predicates. SelectTabCommand has no predicate and is not included.
    /// </summary>
    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanPrepare));
        (PrepareCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RegenerateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportDocxCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

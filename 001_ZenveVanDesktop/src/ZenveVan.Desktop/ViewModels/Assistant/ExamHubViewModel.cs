/*
 * Lets the user attach a document and choose any of four exam formats, then sends the text and the
 * format flags for generation and shows the returned items in four typed collections. The flow
 * runs from BrowseFileAsync to ApplyAttachedDocumentAsync, which stores the text and clears old
 * results, then through GenerateAsync to ApplyResult. The four Include toggles feed both
 * CanGenerate and BuildFormatFlags. StudyStatsLabel combines `_studiedCount`, which is reset after
 * each successful generation, with the current collection counts.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class ExamHubViewModel : AssistantTaskViewModelBase
{
    private const int PreviewLimit = ZENVEVAN.Core.Documents.DocumentAttachConstants.DefaultPreviewCharacterLimit;
    private readonly IDialogService _dialogs;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private string? _selectedFilePath;
    private string _previewText = string.Empty;
    private string _plainText = string.Empty;
    private int _charCount;
    private bool _hasResult;
    /// <summary>
    /// Numerator of StudyStatsLabel; it is set back to zero after each successful generation.
    /// </summary>
    private int _studiedCount;

    /// <summary>
    /// All formats start enabled, so the at-least-one-format part of CanGenerate holds initially.
    /// </summary>
    private bool _includeTickets = true;
    private bool _includeTests = true;
    private bool _includeFlashcards = true;
    private bool _includeOpenQuestions = true;

    public ExamHubViewModel(
        IDialogService dialogs,
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base(notifications, analytics, errorHandler, "winui", "Exam", subscriptionAccess, subscriptionUi)
    {
        _dialogs = dialogs;
        _assistant = assistant;
        _documentAttach = documentAttach;

        TicketItems = new ObservableCollection<ExamTicketItem>();
        TestItems = new ObservableCollection<ExamTestItem>();
        FlashcardItems = new ObservableCollection<ExamFlashcardItem>();
        OpenQuestionItems = new ObservableCollection<ExamOpenQuestionItem>();

        BrowseFileCommand = new AsyncRelayCommand(BrowseFileAsync);
        // Can-execute reads CanGenerate and is re-queried through RaiseTaskCommandStates.
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => CanGenerate);
        _ = RefreshSubscriptionAccessAsync();
    }

    public ObservableCollection<ExamTicketItem> TicketItems { get; }

    public ObservableCollection<ExamTestItem> TestItems { get; }

    public ObservableCollection<ExamFlashcardItem> FlashcardItems { get; }

    public ObservableCollection<ExamOpenQuestionItem> OpenQuestionItems { get; }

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

    public bool IncludeTickets
    {
        get => _includeTickets;
        set
        {
            // Each toggle re-queries the command, since turning all four off makes HasAnyFormat
            // false and disables generation.
            if (SetProperty(ref _includeTickets, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool IncludeTests
    {
        get => _includeTests;
        set
        {
            if (SetProperty(ref _includeTests, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool IncludeFlashcards
    {
        get => _includeFlashcards;
        set
        {
            if (SetProperty(ref _includeFlashcards, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool IncludeOpenQuestions
    {
        get => _includeOpenQuestions;
        set
        {
            if (SetProperty(ref _includeOpenQuestions, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool HasResult
    {
        get => _hasResult;
        private set
        {
            // StudyStatsLabel is raised on each real change so the label reflects the counts at
            // that moment.
            if (SetProperty(ref _hasResult, value))
            {
                OnPropertyChanged(nameof(StudyStatsLabel));
            }
        }
    }

    public bool HasPreview => !string.IsNullOrWhiteSpace(SelectedFilePath);

    public string CharCountLabel =>
        _charCount > 0
            ? $"{_charCount:N0} символов"
            : "Файл не выбран";

    /// <summary>
    /// e.g. 0 studied with 5 tickets, 10 tests, 0 flashcards and 3 open questions gives "Изучено
    /// 0/18".
    /// </summary>
    public string StudyStatsLabel => $"Изучено {_studiedCount}/{TotalStudyItems}";

    public int TotalStudyItems =>
        TicketItems.Count + TestItems.Count + FlashcardItems.Count + OpenQuestionItems.Count;

    /// <summary>
    /// Requires at least 500 characters, at least one selected format, no running task or estimate,
    /// and subscription permission.
    /// </summary>
    public bool CanGenerate =>
        _charCount >= 500 && HasAnyFormat && !IsTaskRunning && !IsEstimating && Subscription.CanRun();

    private bool HasAnyFormat =>
        IncludeTickets || IncludeTests || IncludeFlashcards || IncludeOpenQuestions;

    public ICommand BrowseFileCommand { get; }

    public ICommand GenerateCommand { get; }

    private async Task BrowseFileAsync()
    {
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
            // A failed attach shows the service's message if it has one, then clears the document
            // so generation is disabled.
            var attach = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            if (!attach.Success)
            {
                if (!string.IsNullOrWhiteSpace(attach.UserMessage))
                {
                    Notifications.ShowWarning(attach.UserMessage);
                }

                ClearAttachedDocument();
                return;
            }

            SelectedFilePath = attach.FilePath;
            _plainText = attach.PlainText;
            _charCount = attach.CharCount;
            PreviewText = attach.PreviewText;
            // Old results belong to the previous document, so the flag and the collections are
            // reset before the new state is announced.
            HasResult = false;
            ClearResults();
            OnPropertyChanged(nameof(CharCountLabel));
            OnPropertyChanged(nameof(HasPreview));
            RaiseTaskCommandStates();
        }
        catch (Exception ex)
        {
            // A load exception leaves the previous attachment in place and goes to the base error
            // handler.
            await HandleTaskErrorAsync(ex, "Не удалось загрузить файл").ConfigureAwait(true);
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
        RaiseTaskCommandStates();
    }

    private async Task GenerateAsync()
    {
        if (!EnsureSubscriptionAccessBeforeRun())
        {
            return;
        }

        // Set before the try block so the finally always clears it; while it is set, CanGenerate
        // is false.
        IsTaskRunning = true;
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                Analytics, AssistantTaskType.Exam, ClientId).ConfigureAwait(true);
            // BuildRequest is called here only to read its Formats, and the enum's string form is
            // logged.
            await AssistantTaskAnalytics.TrackStartedAsync(
                Analytics,
                "assistant_task_started",
                AssistantTaskType.Exam.ToString(),
                ClientId,
                new Dictionary<string, string>
                {
                    ["formats"] = BuildRequest().Formats.ToString(),
                }).ConfigureAwait(true);

            // A second request is built from the same state for the actual call.
            var response = await _assistant.RunExamAsync(BuildRequest()).ConfigureAwait(true);
            // A false Success flag or a null Result is treated as failure; the error goes through
            // the common mapping only.
            if (!response.Success || response.Result is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    Analytics,
                    "assistant_task_failed",
                    AssistantTaskType.Exam.ToString(),
                    ClientId,
                    response.ErrorMessage).ConfigureAwait(true);
                Notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            // ApplyResult raises the label before the reset. The HasResult setter raises it again
            // only when the flag switches from false.
            ApplyResult(response.Result);
            _studiedCount = 0;
            HasResult = true;
            await AssistantTaskAnalytics.TrackCompletedAsync(
                Analytics,
                "assistant_task_completed",
                AssistantTaskType.Exam.ToString(),
                ClientId,
                response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            Notifications.ShowSuccess("Материалы для подготовки готовы.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Ошибка генерации экзаменационных материалов").ConfigureAwait(true);
        }
        finally
        {
            // Runs after success, the failure return and any caught exception alike.
            IsTaskRunning = false;
        }
    }

    private ExamRequest BuildRequest()
    {
        // Only the file name is sent; "exam-material.txt" stands in when no path is set.
        return new ExamRequest
        {
            PlainText = _plainText,
            FileName = string.IsNullOrWhiteSpace(SelectedFilePath)
                ? "exam-material.txt"
                : Path.GetFileName(SelectedFilePath),
            Formats = BuildFormatFlags(),
        };
    }

    private ExamFormatFlags BuildFormatFlags()
    {
        var flags = ExamFormatFlags.None;
        if (IncludeTickets) flags |= ExamFormatFlags.Tickets;
        if (IncludeTests) flags |= ExamFormatFlags.Tests;
        if (IncludeFlashcards) flags |= ExamFormatFlags.Flashcards;
        if (IncludeOpenQuestions) flags |= ExamFormatFlags.OpenQuestions;
        // With nothing selected the request asks for All. e.g. only Tests on gives Tests, and all
        // off gives All.
        return flags == ExamFormatFlags.None ? ExamFormatFlags.All : flags;
    }

    private void ApplyResult(ExamResult result)
    {
        // Each collection is refilled in place. The totals are derived from the counts, so both
        // labels are raised afterwards.
        ReplaceCollection(TicketItems, result.Tickets);
        ReplaceCollection(TestItems, result.Tests);
        ReplaceCollection(FlashcardItems, result.Flashcards);
        ReplaceCollection(OpenQuestionItems, result.OpenQuestions);
        OnPropertyChanged(nameof(StudyStatsLabel));
        OnPropertyChanged(nameof(TotalStudyItems));
    }

    private void ClearResults()
    {
        TicketItems.Clear();
        TestItems.Clear();
        FlashcardItems.Clear();
        OpenQuestionItems.Clear();
        OnPropertyChanged(nameof(StudyStatsLabel));
        OnPropertyChanged(nameof(TotalStudyItems));
    }

    private static void ReplaceCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // The target is cleared and then filled item by item, keeping the same collection instance
        // bound to the UI.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    protected override void RaiseTaskCommandStates()
    {
        // CanGenerate is computed, so it is raised together with the command's can-execute state.
        OnPropertyChanged(nameof(CanGenerate));
        (GenerateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

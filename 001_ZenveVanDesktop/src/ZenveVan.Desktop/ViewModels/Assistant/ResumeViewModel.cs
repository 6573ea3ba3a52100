/*
 * Backs a resume-writing assistant screen. Form fields and the experience and education lists are
 * gathered by BuildRequest into a ResumeRequest, and most field setters rebuild a local markdown
 * preview from that request. GenerateCommand sends the same request to the assistant orchestrator.
 * On success it replaces the preview with the returned resume, stores the cover letter and sets
 * HasGeneratedResult, which unlocks DOCX export of one or two sections to a file the user picks.
 * Running state, subscription checks, notifications and analytics come from the base class.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class ResumeViewModel : AssistantTaskViewModelBase
{
    private readonly IDialogService _dialogs;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ISettingsPersistence _settings;
    private bool _includeCoverLetter;
    private ResumeTemplate _template;
    private bool _hasGeneratedResult;
    private string _fullName = string.Empty;
    private string _targetRole = string.Empty;
    private string _summary = string.Empty;
    private string _skills = string.Empty;
    private string _livePreviewMarkdown = string.Empty;
    private string _generatedResumeMarkdown = string.Empty;
    private string _coverLetterMarkdown = string.Empty;

    public ResumeViewModel(
        IDialogService dialogs,
        IAssistantWorkflowOrchestrator assistant,
        ISettingsPersistence settings,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base(notifications, analytics, errorHandler, "winui", "Resume", subscriptionAccess, subscriptionUi)
    {
        _dialogs = dialogs;
        _assistant = assistant;
        _settings = settings;
        // Each list starts with one blank item so the form shows an empty entry; BuildRequest
        // drops entries that are still blank.
        ExperienceItems = new ObservableCollection<ResumeExperienceItem> { new() };
        EducationItems = new ObservableCollection<ResumeEducationItem> { new() };
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => CanGenerate);
        // Not awaited, so construction returns at once while access is refreshed in the
        // background.
        _ = RefreshSubscriptionAccessAsync();
        // Export stays disabled until a generation has succeeded; RaiseTaskCommandStates
        // re-queries this condition.
        ExportDocxCommand = new AsyncRelayCommand(ExportDocxAsync, () => HasGeneratedResult);
        AddExperienceCommand = new RelayCommand(() => ExperienceItems.Add(new ResumeExperienceItem()), null);
        AddEducationCommand = new RelayCommand(() => EducationItems.Add(new ResumeEducationItem()), null);
    }

    public ObservableCollection<ResumeExperienceItem> ExperienceItems { get; }

    public ObservableCollection<ResumeEducationItem> EducationItems { get; }

    public string FullName
    {
        get => _fullName;
        set
        {
            // Only this setter re-raises command states, because FullName is the only form field
            // CanGenerate reads; clearing the name to whitespace disables generation.
            if (SetProperty(ref _fullName, value))
            {
                RefreshPreview();
                RaiseTaskCommandStates();
            }
        }
    }

    public string TargetRole
    {
        get => _targetRole;
        set
        {
            if (SetProperty(ref _targetRole, value))
            {
                RefreshPreview();
            }
        }
    }

    public string Summary
    {
        get => _summary;
        set
        {
            if (SetProperty(ref _summary, value))
            {
                RefreshPreview();
            }
        }
    }

    public string Skills
    {
        get => _skills;
        set
        {
            if (SetProperty(ref _skills, value))
            {
                RefreshPreview();
            }
        }
    }

    public bool IncludeCoverLetter
    {
        get => _includeCoverLetter;
        set => SetProperty(ref _includeCoverLetter, value);
    }

    /// <summary>Макет резюме.</summary>
    public ResumeTemplate Template
    {
        get => _template;
        set
        {
            if (SetProperty(ref _template, value))
            {
                RefreshPreview();
            }
        }
    }

    public string LivePreviewMarkdown
    {
        get => _livePreviewMarkdown;
        private set => SetProperty(ref _livePreviewMarkdown, value);
    }

    public string GeneratedResumeMarkdown
    {
        get => _generatedResumeMarkdown;
        private set => SetProperty(ref _generatedResumeMarkdown, value);
    }

    public string CoverLetterMarkdown
    {
        get => _coverLetterMarkdown;
        private set => SetProperty(ref _coverLetterMarkdown, value);
    }

    public bool HasGeneratedResult
    {
        get => _hasGeneratedResult;
        private set => SetProperty(ref _hasGeneratedResult, value);
    }

    /// <summary>
    /// Generation needs a non-blank name, no estimate or task in progress, and a subscription that
    /// allows the run.
    /// </summary>
    public bool CanGenerate =>
        !string.IsNullOrWhiteSpace(FullName)
        && !IsEstimating
        && !IsTaskRunning
        && Subscription.CanRun();

    public ICommand GenerateCommand { get; }

    public ICommand ExportDocxCommand { get; }

    public ICommand AddExperienceCommand { get; }

    public ICommand AddEducationCommand { get; }

    public FileGenerationStatus? FileStatus { get; private set; }

    /// <summary>
    /// Uses the stored "StudentFullName" when present and keeps the current name otherwise. The
    /// explicit RefreshPreview covers the case where the name does not change, since the setter
    /// only refreshes on a change.
    /// </summary>
    public async Task InitializeFromSettingsAsync()
    {
        await _settings.LoadAsync().ConfigureAwait(true);
        FullName = _settings.Get<string>("StudentFullName") ?? FullName;
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // Builds the preview locally from the current form state without calling the assistant.
        LivePreviewMarkdown = ResumePreviewBuilder.BuildLocalPreview(BuildRequest());
    }

    private async Task GenerateAsync()
    {
        if (!EnsureSubscriptionAccessBeforeRun())
        {
            return;
        }

        // Marks the task as running before any await so CanGenerate turns false; the finally block
        // clears it on success, failure and exceptions alike.
        IsTaskRunning = true;
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(Analytics, AssistantTaskType.ResumeWriting, ClientId).ConfigureAwait(true);
            await AssistantTaskAnalytics.TrackStartedAsync(Analytics, "assistant_task_started", AssistantTaskType.ResumeWriting.ToString(), ClientId).ConfigureAwait(true);
            // The request is built when the call is made, so later edits do not affect this run.
            var response = await _assistant.RunResumeAsync(BuildRequest()).ConfigureAwait(true);
            // A failed or empty response is recorded, shown as a mapped user message, and leaves
            // any earlier generated result in place.
            if (!response.Success || response.Result is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(Analytics, "assistant_task_failed", AssistantTaskType.ResumeWriting.ToString(), ClientId, response.ErrorMessage).ConfigureAwait(true);
                Notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            GeneratedResumeMarkdown = response.Result.ResumeMarkdown;
            CoverLetterMarkdown = response.Result.CoverLetterMarkdown;
            // The preview switches to the generated resume. Any later edit to a previewed field
            // rebuilds the local preview over it, while GeneratedResumeMarkdown keeps the
            // generated text for export.
            LivePreviewMarkdown = response.Result.ResumeMarkdown;
            HasGeneratedResult = true;
            // Reports elapsed wall-clock time in whole milliseconds; for example, a 2.5 s run is
            // reported as 2500.
            await AssistantTaskAnalytics.TrackCompletedAsync(Analytics, "assistant_task_completed", AssistantTaskType.ResumeWriting.ToString(), ClientId, response.ChargedBallots, (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            Notifications.ShowSuccess("Резюме готово.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Ошибка генерации резюме").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    private async Task ExportDocxAsync()
    {
        // Repeats the command's can-execute check in case the method is reached while no result
        // exists.
        if (!HasGeneratedResult)
        {
            return;
        }

        var filePath = await _dialogs.SaveFileDialogAsync(
            "Word|*.docx",
            "resume.docx");
        // A null path means the save dialog was cancelled, so nothing is written.
        if (filePath is null)
        {
            return;
        }

        try
        {
            var sections = new List<AssistantReportSection>
            {
                new() { Heading = "Резюме", Paragraph = GeneratedResumeMarkdown },
            };
            // The cover letter becomes a second section only when it has non-whitespace text;
            // otherwise the document has just the resume.
            if (!string.IsNullOrWhiteSpace(CoverLetterMarkdown))
            {
                sections.Add(new AssistantReportSection { Heading = "Сопроводительное письмо", Paragraph = CoverLetterMarkdown });
            }

            // A new status object is created for each export.
            FileStatus = new FileGenerationStatus("Резюме DOCX", "Формирование и проверка файла…");
            // The DOCX export is passed as a delegate with the chosen path; exceptions from it are
            // handled by the catch below.
            await FileStatus.SaveAsync(filePath, () => AssistantSimpleDocxExporter.ExportAsync(filePath, "Резюме", sections));
            await AssistantTaskAnalytics.TrackExportAsync(Analytics, AssistantTaskType.ResumeWriting.ToString(), "docx", ClientId).ConfigureAwait(true);
            Notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Не удалось экспортировать").ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Experience entries are kept when either Title or Company is non-blank. Education entries are
    /// kept only when Institution is non-blank, so an education entry with other fields filled but
    /// no institution is dropped.
    /// </summary>
    private ResumeRequest BuildRequest() => new()
    {
        FullName = FullName,
        TargetRole = TargetRole,
        Summary = Summary,
        Skills = Skills,
        IncludeCoverLetter = IncludeCoverLetter,
        Template = Template,
        Experience = ExperienceItems.Where(i => !string.IsNullOrWhiteSpace(i.Title) || !string.IsNullOrWhiteSpace(i.Company)).ToList(),
        Education = EducationItems.Where(i => !string.IsNullOrWhiteSpace(i.Institution)).ToList(),
    };

    /// <summary>
    /// Notifies the view that CanGenerate changed and asks both async commands to re-evaluate, so
    /// buttons follow the name, running and result state.
    /// </summary>
    protected override void RaiseTaskCommandStates()
    {
        OnPropertyChanged(nameof(CanGenerate));
        (GenerateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportDocxCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

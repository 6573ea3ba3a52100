/*
 * Runs a four-step form (student, organization, parameters, confirmation) for a practice document
 * pack, then sends one request to the assistant orchestrator and shows the returned texts and
 * diary entries. The step is an enum that navigation moves by adding or subtracting one, so its
 * values must be consecutive in the order the wizard visits them, with Results last. Only full
 * name, organization and theme gate the Next button, and their setters refresh that state.
 * Generation checks subscription access through the base class, records started, failed and
 * completed analytics events, and switches to Results only on success. InitializeFromSettingsAsync
 * fills student fields from stored settings.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class PracticeWizardViewModel : AssistantTaskViewModelBase
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ISettingsPersistence _settings;

    private PracticeWizardStep _currentStep;
    private bool _hasResult;
    private PracticePackResult? _result;

    /// <summary>
    /// All four documents are selected by default.
    /// </summary>
    private bool _includeReport = true;
    private bool _includeDiary = true;
    private bool _includeCharacteristic = true;
    private bool _includeAssignment = true;

    private string _studentFullName = string.Empty;
    private string _studentGroup = string.Empty;
    private string _specialty = string.Empty;
    private string _organization = string.Empty;
    private string _supervisorName = string.Empty;
    private string _supervisorTitle = string.Empty;
    private string _period = string.Empty;
    private string _theme = string.Empty;
    private string _notes = string.Empty;

    public PracticeWizardViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ISettingsPersistence settings,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base(notifications, analytics, errorHandler, "winui", "Practice", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _settings = settings;

        DiaryEntries = new ObservableCollection<PracticeDiaryEntry>();
        // Navigation is synchronous, so plain relay commands are used; the command parameter is
        // ignored.
        NextStepCommand = new RelayCommand<object?>(_ => GoNext(), _ => CanGoNext);
        PreviousStepCommand = new RelayCommand<object?>(_ => GoBack(), _ => CanGoBack);
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => CanGenerate);
        RefreshSubscriptionAccessAsync();
    }

    public ObservableCollection<PracticeDiaryEntry> DiaryEntries { get; }

    public PracticeWizardStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            // A step change refreshes every step-derived flag and all command states.
            if (SetProperty(ref _currentStep, value))
            {
                NotifyStepProperties();
                RaiseTaskCommandStates();
            }
        }
    }

    /// <summary>
    /// The default arm covers Results, the only value after Confirm.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        PracticeWizardStep.Student => "Шаг 1 из 4: Студент",
        PracticeWizardStep.Organization => "Шаг 2 из 4: Организация",
        PracticeWizardStep.Parameters => "Шаг 3 из 4: Параметры",
        PracticeWizardStep.Confirm => "Шаг 4 из 4: Подтверждение",
        _ => "Результаты"
    };

    public string StudentFullName
    {
        get => _studentFullName;
        set
        {
            if (SetProperty(ref _studentFullName, value))
            {
                // Full name gates leaving the Student step, so each edit re-evaluates CanGoNext.
                NotifyNavigationCommands();
            }
        }
    }

    public string StudentGroup
    {
        get => _studentGroup;
        set => SetProperty(ref _studentGroup, value);
    }

    public string Specialty
    {
        get => _specialty;
        set => SetProperty(ref _specialty, value);
    }

    public string Organization
    {
        get => _organization;
        set
        {
            if (SetProperty(ref _organization, value))
            {
                NotifyNavigationCommands();
            }
        }
    }

    public string SupervisorName
    {
        get => _supervisorName;
        set => SetProperty(ref _supervisorName, value);
    }

    public string SupervisorTitle
    {
        get => _supervisorTitle;
        set => SetProperty(ref _supervisorTitle, value);
    }

    public string Period
    {
        get => _period;
        set => SetProperty(ref _period, value);
    }

    public string Theme
    {
        get => _theme;
        set
        {
            if (SetProperty(ref _theme, value))
            {
                NotifyNavigationCommands();
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public bool IncludeReport
    {
        get => _includeReport;
        set => SetProperty(ref _includeReport, value);
    }

    public bool IncludeDiary
    {
        get => _includeDiary;
        set => SetProperty(ref _includeDiary, value);
    }

    public bool IncludeCharacteristic
    {
        get => _includeCharacteristic;
        set => SetProperty(ref _includeCharacteristic, value);
    }

    public bool IncludeAssignment
    {
        get => _includeAssignment;
        set => SetProperty(ref _includeAssignment, value);
    }

    public bool HasResult
    {
        get => _hasResult;
        private set => SetProperty(ref _hasResult, value);
    }

    /// <summary>
    /// These read the last result; GenerateAsync raises their change by hand after storing it.
    /// </summary>
    public string ReportText => _result?.Report ?? string.Empty;
    public string CharacteristicText => _result?.Characteristic ?? string.Empty;
    public string AssignmentText => _result?.IndividualAssignment ?? string.Empty;

    public bool IsStudentStep => CurrentStep == PracticeWizardStep.Student;
    public bool IsOrganizationStep => CurrentStep == PracticeWizardStep.Organization;
    public bool IsParametersStep => CurrentStep == PracticeWizardStep.Parameters;
    public bool IsConfirmStep => CurrentStep == PracticeWizardStep.Confirm;
    public bool IsResultsStep => CurrentStep == PracticeWizardStep.Results;
    public bool IsWizardStep => !IsResultsStep;

    /// <summary>
    /// Back works on Organization, Parameters and Confirm only; Student has no earlier step and
    /// Results has no way back through this command.
    /// </summary>
    public bool CanGoBack => CurrentStep is > PracticeWizardStep.Student and < PracticeWizardStep.Results;

    /// <summary>
    /// Confirm falls into the default arm, so Next is disabled there; generation is the only way
    /// forward.
    /// </summary>
    public bool CanGoNext => CurrentStep switch
    {
        PracticeWizardStep.Student => !string.IsNullOrWhiteSpace(StudentFullName),
        PracticeWizardStep.Organization => !string.IsNullOrWhiteSpace(Organization),
        PracticeWizardStep.Parameters => !string.IsNullOrWhiteSpace(Theme),
        _ => false
    };

    /// <summary>
    /// IsTaskRunning and IsEstimating come from the base class, so a running or estimating task
    /// blocks a second start.
    /// </summary>
    public bool CanGenerate =>
        CurrentStep == PracticeWizardStep.Confirm && !IsTaskRunning && !IsEstimating && Subscription.CanRun();

    public ICommand NextStepCommand { get; }
    public ICommand PreviousStepCommand { get; }
    public ICommand GenerateCommand { get; }

    public async Task InitializeFromSettingsAsync()
    {
        // Settings must be loaded before Get is read.
        await _settings.LoadAsync().ConfigureAwait(true);
        // A missing setting yields null, so the current value is kept. Specialty is read from the
        // key "StudentDirection".
        StudentFullName = _settings.Get<string>("StudentFullName", null) ?? StudentFullName;
        StudentGroup = _settings.Get<string>("StudentGroup", null) ?? StudentGroup;
        Specialty = _settings.Get<string>("StudentDirection", null) ?? Specialty;
    }

    private void GoNext()
    {
        // Also keeps Next from stepping into Results, which is reached only by a successful
        // generation.
        if (CurrentStep == PracticeWizardStep.Confirm)
        {
            return;
        }

        // For example, from Organization, one step forward gives Parameters.
        CurrentStep = (PracticeWizardStep)((int)CurrentStep + 1);
    }

    private void GoBack()
    {
        if (!CanGoBack)
        {
            return;
        }

        CurrentStep = (PracticeWizardStep)((int)CurrentStep - 1);
    }

    private async Task GenerateAsync()
    {
        if (!EnsureSubscriptionAccessBeforeRun())
        {
            return;
        }

        IsTaskRunning = true;
        // The start time is taken before any await, so the reported duration includes analytics
        // calls.
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(Analytics, AssistantTaskType.Practice, ClientId).ConfigureAwait(true);
            // BuildRequest is called here and again below; each call builds a fresh request from
            // the current properties.
            await AssistantTaskAnalytics.TrackStartedAsync(
                    Analytics,
                    "assistant_task_started",
                    AssistantTaskType.Practice.ToString(),
                    ClientId,
                    new Dictionary<string, string> { ["artifacts"] = BuildRequest().Artifacts.ToString() })
                .ConfigureAwait(true);

            var response = await _assistant.RunPracticePackAsync(BuildRequest()).ConfigureAwait(true);
            // A response marked successful but with no result is also handled as a failure.
            if (!response.Success || response.Result == null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                        Analytics,
                        "assistant_task_failed",
                        AssistantTaskType.Practice.ToString(),
                        ClientId,
                        response.ErrorMessage)
                    .ConfigureAwait(true);
                Notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            _result = response.Result;
            // Entries from an earlier run are replaced, not merged.
            DiaryEntries.Clear();
            foreach (var entry in _result.DiaryEntries)
            {
                DiaryEntries.Add(entry);
            }

            HasResult = true;
            // HasResult is set first, so the Results view sees it when the step flags are raised.
            CurrentStep = PracticeWizardStep.Results;
            // The text properties derive from _result, so their change must be raised by hand.
            OnPropertyChanged(nameof(ReportText));
            OnPropertyChanged(nameof(CharacteristicText));
            OnPropertyChanged(nameof(AssignmentText));

            await AssistantTaskAnalytics.TrackCompletedAsync(
                    Analytics,
                    "assistant_task_completed",
                    AssistantTaskType.Practice.ToString(),
                    ClientId,
                    response.ChargedBallots,
                    (int)(DateTime.UtcNow - started).TotalMilliseconds)
                .ConfigureAwait(true);
            Notifications.ShowSuccess("Пакет документов по практике готов.");
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Ошибка генерации практики").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    private PracticePackRequest BuildRequest()
    {
        // Each checked box adds its flag; for example, Diary and Assignment checked gives Diary |
        // Assignment.
        var artifacts = PracticePackArtifacts.None;
        if (IncludeReport)
        {
            artifacts |= PracticePackArtifacts.Report;
        }

        if (IncludeDiary)
        {
            artifacts |= PracticePackArtifacts.Diary;
        }

        if (IncludeCharacteristic)
        {
            artifacts |= PracticePackArtifacts.Characteristic;
        }

        if (IncludeAssignment)
        {
            artifacts |= PracticePackArtifacts.Assignment;
        }

        // With no box checked, the request falls back to the report alone, so it never asks for
        // zero documents.
        if (artifacts == PracticePackArtifacts.None)
        {
            artifacts = PracticePackArtifacts.Report;
        }

        return new PracticePackRequest
        {
            StudentFullName = StudentFullName,
            StudentGroup = StudentGroup,
            Specialty = Specialty,
            Organization = Organization,
            SupervisorName = SupervisorName,
            SupervisorTitle = SupervisorTitle,
            Period = Period,
            Theme = Theme,
            Notes = Notes,
            Artifacts = artifacts
        };
    }

    private void NotifyNavigationCommands()
    {
        // CanGoNext is computed, so bindings need an explicit change before the command is
        // re-queried.
        OnPropertyChanged(nameof(CanGoNext));
        (NextStepCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
    }

    private void NotifyStepProperties()
    {
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(IsStudentStep));
        OnPropertyChanged(nameof(IsOrganizationStep));
        OnPropertyChanged(nameof(IsParametersStep));
        OnPropertyChanged(nameof(IsConfirmStep));
        OnPropertyChanged(nameof(IsResultsStep));
        OnPropertyChanged(nameof(IsWizardStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGenerate));
    }

    protected override void RaiseTaskCommandStates()
    {
        // Besides the base class's use, the CurrentStep setter calls this right after
        // NotifyStepProperties, so a step change raises these properties twice.
        NotifyStepProperties();
        (NextStepCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (PreviousStepCommand as RelayCommand<object?>)?.RaiseCanExecuteChanged();
        (GenerateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

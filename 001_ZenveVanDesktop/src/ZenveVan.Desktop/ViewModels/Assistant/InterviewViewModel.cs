/*
 * Drives an interview-practice session through the assistant orchestrator. It keeps the setup
 * choices (track, level, mode, question count, context) and a transcript of InterviewMessageItem
 * rows. StartAsync sends the setup built by BuildStartRequest, and NextAsync posts the typed
 * answer for the stored session id. Both pass the returned session state to ApplySession, which
 * stores the id and progress counters and rebuilds Messages. Setters of inputs that affect command
 * availability call RaiseTaskCommandStates, so Start and Next re-evaluate, and Next only becomes
 * possible once a successful start has produced a session.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels.Assistant;

/// <summary>
/// One transcript row; Role is compared with the literal strings "assistant" and "user", so any
/// other value makes both IsAssistant and IsUser false.
/// </summary>
public sealed class InterviewMessageItem : ViewModelBase
{
    private string _role = "assistant";
    private string _text = string.Empty;
    private string? _referenceAnswer;

    public string Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public string? ReferenceAnswer
    {
        get => _referenceAnswer;
        set => SetProperty(ref _referenceAnswer, value);
    }

    public bool IsAssistant => Role == "assistant";

    public bool IsUser => Role == "user";

    public bool HasReferenceAnswer => !string.IsNullOrWhiteSpace(ReferenceAnswer);
}

public sealed class InterviewViewModel : AssistantTaskViewModelBase
{
    private readonly IAssistantWorkflowOrchestrator _assistant;

    private InterviewTrack _track;
    private InterviewLevel _level = InterviewLevel.Advanced;
    private InterviewMode _mode;
    private int _questionCount = 10;
    private string _customTrack = string.Empty;
    private string _trackContext = string.Empty;
    private string _userAnswer = string.Empty;
    /// <summary>
    /// Set only by ApplySession and null until a start succeeds, which makes NextAsync return
    /// without doing anything.
    /// </summary>
    private Guid? _sessionId;
    /// <summary>
    /// Counters copied from the server session and read by ProgressPercent and ProgressLabel; they
    /// have no property setters, so ApplySession raises those two properties by hand.
    /// </summary>
    private int _totalQuestions;
    private int _answeredCount;
    private bool _isCompleted;
    private bool _hasSession;

    public InterviewViewModel(
        IAssistantWorkflowOrchestrator assistant,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base(notifications, analytics, errorHandler, "winui", "Interview", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        Messages = new ObservableCollection<InterviewMessageItem>();
        StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);

        // Subscription state is refreshed without awaiting; RaiseTaskCommandStates uses
        // null-conditional casts, so a call to it before NextCommand is assigned leaves that
        // command untouched.
        _ = RefreshSubscriptionAccessAsync();
        NextCommand = new AsyncRelayCommand(NextAsync, () => CanNext);
    }

    public ObservableCollection<InterviewMessageItem> Messages { get; }

    public InterviewTrack Track
    {
        get => _track;
        set
        {
            // A new track changes the custom-track flag, the context label and placeholder, and
            // HasValidTrack, so all of them are raised along with the command states.
            if (SetProperty(ref _track, value))
            {
                OnPropertyChanged(nameof(IsCustomTrack));
                OnPropertyChanged(nameof(TrackContextLabel));
                OnPropertyChanged(nameof(TrackContextPlaceholder));
                RaiseTaskCommandStates();
            }
        }
    }

    public InterviewLevel Level
    {
        get => _level;
        set => SetProperty(ref _level, value);
    }

    public InterviewMode Mode
    {
        get => _mode;
        set
        {
            if (SetProperty(ref _mode, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public int QuestionCount
    {
        get => _questionCount;
        set => SetProperty(ref _questionCount, value);
    }

    public string CustomTrack
    {
        get => _customTrack;
        set
        {
            if (SetProperty(ref _customTrack, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public string TrackContext
    {
        get => _trackContext;
        set => SetProperty(ref _trackContext, value);
    }

    public string UserAnswer
    {
        get => _userAnswer;
        set
        {
            if (SetProperty(ref _userAnswer, value))
            {
                RaiseTaskCommandStates();
            }
        }
    }

    public bool IsCustomTrack => Track == InterviewTrack.Custom;

    public bool HasSession
    {
        get => _hasSession;
        private set => SetProperty(ref _hasSession, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set => SetProperty(ref _isCompleted, value);
    }

    /// <summary>
    /// Integer division truncates and the result is capped at 100: 2 of 3 answered gives 200/3 =
    /// 66, and 12 of 10 would give 120, shown as 100. A non-positive total yields 0 instead of
    /// dividing by zero.
    /// </summary>
    public int ProgressPercent
        => _totalQuestions <= 0 ? 0 : Math.Min(100, _answeredCount * 100 / _totalQuestions);

    /// <summary>
    /// Shows a dash until a session reports a positive total, then "answered/total", for example
    /// "3/10".
    /// </summary>
    public string ProgressLabel
        => _totalQuestions <= 0 ? "—" : $"{_answeredCount}/{_totalQuestions}";

    public bool IsSimulation => Mode == InterviewMode.Simulation;

    /// <summary>
    /// The running and estimating flags and Subscription.CanRun come from the base class; a Custom
    /// track also needs non-blank CustomTrack text.
    /// </summary>
    public bool CanStart
        => !IsTaskRunning && !IsEstimating && HasValidTrack && Subscription.CanRun();

    public ICommand StartCommand { get; }

    /// <summary>
    /// Next is offered only in Simulation mode, for an open and uncompleted session, and only with
    /// a non-blank answer typed.
    /// </summary>
    public bool CanNext => HasSession && IsSimulation && !IsCompleted && !IsTaskRunning
        && !string.IsNullOrWhiteSpace(UserAnswer);

    public ICommand NextCommand { get; }

    /// <summary>
    /// Label for the optional context field; tracks without their own arm fall to the default text.
    /// </summary>
    public string TrackContextLabel => Track switch
    {
        InterviewTrack.SoftwareDevelopment => "Стек и технологии",
        InterviewTrack.SpecificIndustry => "Отрасль / сфера",
        InterviewTrack.FinanceEconomy => "Специализация",
        InterviewTrack.LegalLaw => "Область права",
        InterviewTrack.Marketing => "Направление маркетинга",
        InterviewTrack.Custom => "Дополнительный контекст",
        _ => "Тематика"
    };

    public string TrackContextPlaceholder => Track switch
    {
        InterviewTrack.SoftwareDevelopment => "C#, ASP.NET, SQL, Git",
        InterviewTrack.SpecificIndustry => "IT-команда, продуктовая разработка",
        InterviewTrack.FinanceEconomy => "Макроэкономика, финансы",
        InterviewTrack.LegalLaw => "Гражданское право, договоры",
        InterviewTrack.Marketing => "Digital, SMM, аналитика",
        InterviewTrack.Custom => "Уточните контекст для вопросов",
        _ => "Укажите тематику вопросов"
    };

    private bool HasValidTrack
        => Track != InterviewTrack.Custom || !string.IsNullOrWhiteSpace(CustomTrack);

    private async Task StartAsync()
    {
        // The subscription check runs before IsTaskRunning is set, so a refused run leaves the
        // busy flag untouched.
        if (!EnsureSubscriptionAccessBeforeRun())
        {
            return;
        }

        IsTaskRunning = true;
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                Analytics,
                AssistantTaskType.InterviewPrep,
                ClientId).ConfigureAwait(true);

            await AssistantTaskAnalytics.TrackStartedAsync(
                Analytics,
                "assistant_task_started",
                AssistantTaskType.InterviewPrep.ToString(),
                ClientId,
                new Dictionary<string, string>
                {
                    ["mode"] = Mode.ToString(),
                    ["track"] = Track.ToString()
                }).ConfigureAwait(true);

            var response = await _assistant.StartInterviewAsync(BuildStartRequest()).ConfigureAwait(true);
            // A success flag without a session counts as a failure: it is reported to analytics
            // and shown as an error, and any previous session stays in place.
            if (!response.Success || response.Session is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    Analytics,
                    "assistant_task_failed",
                    AssistantTaskType.InterviewPrep.ToString(),
                    ClientId,
                    response.ErrorMessage).ConfigureAwait(true);
                Notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            ApplySession(response.Session);
            await AssistantTaskAnalytics.TrackCompletedAsync(
                Analytics,
                "assistant_task_completed",
                AssistantTaskType.InterviewPrep.ToString(),
                ClientId,
                response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            Notifications.ShowSuccess("Сессия собеседования начата.");
        }
        catch (Exception ex)
        {
            // The finally block below clears IsTaskRunning on every path, including this one and
            // the early failure return.
            await HandleTaskErrorAsync(ex, "Не удалось начать собеседование").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    private async Task NextAsync()
    {
        // Without a session id from a successful start there is nothing to continue, so the call
        // returns silently.
        if (_sessionId is null)
        {
            return;
        }

        IsTaskRunning = true;
        try
        {
            var response = await _assistant.NextInterviewAsync(
                _sessionId.Value,
                new InterviewNextRequest { UserAnswer = UserAnswer }).ConfigureAwait(true);

            if (!response.Success || response.Session is null)
            {
                // On failure the typed answer is kept so it can be sent again; unlike StartAsync,
                // no analytics event is recorded here.
                Notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            // Clearing the answer first makes CanNext false through the UserAnswer setter, before
            // the new question is put into the transcript.
            UserAnswer = string.Empty;
            ApplySession(response.Session);
        }
        catch (Exception ex)
        {
            await HandleTaskErrorAsync(ex, "Не удалось получить следующий вопрос").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    /// <summary>
    /// Replaces local state with the server's snapshot. The transcript is cleared and rebuilt from
    /// session.Messages instead of appended to, so the server's list is the whole history.
    /// HasSession becomes true on the first successful call and is not reset here.
    /// </summary>
    private void ApplySession(InterviewSessionState session)
    {
        _sessionId = session.SessionId;
        _totalQuestions = session.TotalQuestions;
        _answeredCount = session.AnsweredCount;
        IsCompleted = session.IsCompleted;
        HasSession = true;
        Messages.Clear();
        foreach (var message in session.Messages)
        {
            Messages.Add(new InterviewMessageItem
            {
                Role = message.Role,
                Text = message.Text,
                ReferenceAnswer = message.ReferenceAnswer
            });
        }

        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressLabel));

        // Completion or a new session can change CanNext, so commands are re-evaluated last, after
        // all state is applied.
        RaiseTaskCommandStates();
    }

    /// <summary>
    /// CustomTrack is sent only for the Custom track and is trimmed, and a blank context becomes
    /// null, so "  C#, SQL " is sent as "C#, SQL" while "   " is sent as null.
    /// </summary>
    private InterviewStartRequest BuildStartRequest()
    {
        var customTrack = Track == InterviewTrack.Custom ? CustomTrack.Trim() : null;
        var trackContext = string.IsNullOrWhiteSpace(TrackContext) ? null : TrackContext.Trim();

        return new InterviewStartRequest
        {
            Track = Track,
            Level = Level,
            Mode = Mode,
            QuestionCount = QuestionCount,
            CustomTrack = customTrack,
            TrackContext = trackContext
        };
    }

    /// <summary>
    /// Raises the computed flags the view binds to, then asks both commands to re-query CanExecute;
    /// a command that is not an AsyncRelayCommand or not yet assigned is skipped.
    /// </summary>
    protected override void RaiseTaskCommandStates()
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(IsSimulation));
        OnPropertyChanged(nameof(HasValidTrack));
        (StartCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (NextCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

/*
 * Drives a chat screen with a mentor service: it loads and saves the user's study profile, lists
 * chat threads, sends messages and requests a study plan. Every server call sets IsBusy, and the
 * five command predicates read it, so RaiseCommandStates must run on each change to enable or
 * disable buttons. Choosing a thread starts a background reload of its messages. Sending a message
 * shows the user's line at once, then the reply, then reloads the thread list and reselects the
 * thread the server returned. InitializeAsync is public and nothing in this class calls it, so the
 * host must run it to fill the profile and threads.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.Interfaces;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class MentorChatViewModel : ViewModelBase, IDisposable
{
    private readonly IMentorApiClient _mentor;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;

    /// <summary>
    /// Sent as ThreadId with every chat request; null after NewThreadAsync or deselection, then set
    /// to the id from the server's first reply.
    /// </summary>
    private Guid? _currentThreadId;
    private MentorThreadDto? _selectedThread;
    private bool _isBusy;

    private string _university = string.Empty;
    private string _specialty = string.Empty;
    private string _disciplines = string.Empty;
    private string _draftMessage = string.Empty;
    private string _planMarkdown = string.Empty;

    public MentorChatViewModel(
        IMentorApiClient mentor,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        _mentor = mentor;
        _notifications = notifications;
        _errorHandler = errorHandler;

        Subscription = new SubscriptionGatePresenter("Mentor", subscriptionAccess, subscriptionUi);
        Messages = new ObservableCollection<MentorMessageItem>();
        Threads = new ObservableCollection<MentorThreadDto>();

        // Each predicate is only re-queried when RaiseCommandStates runs, which the IsBusy and
        // DraftMessage setters trigger.
        SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync, () => !IsBusy);
        SendMessageCommand = new AsyncRelayCommand(SendMessageAsync,
            () => !IsBusy && !string.IsNullOrWhiteSpace(DraftMessage));
        NewThreadCommand = new AsyncRelayCommand(NewThreadAsync, () => !IsBusy);
        QuickActionCommand = new AsyncRelayCommand<string>(QuickActionAsync, _ => !IsBusy);
        LoadThreadsCommand = new AsyncRelayCommand(LoadThreadsAsync, () => !IsBusy);
    }

    public SubscriptionGatePresenter Subscription { get; }

    /// <summary>
    /// Only the subscription presenter is released; the collections and service references are not
    /// touched.
    /// </summary>
    public void Dispose() => Subscription.Dispose();

    public ObservableCollection<MentorMessageItem> Messages { get; }
    public ObservableCollection<MentorThreadDto> Threads { get; }

    public string University
    {
        get => _university;
        set => SetProperty(ref _university, value);
    }

    public string Specialty
    {
        get => _specialty;
        set => SetProperty(ref _specialty, value);
    }

    public string Disciplines
    {
        get => _disciplines;
        set => SetProperty(ref _disciplines, value);
    }

    public string DraftMessage
    {
        get => _draftMessage;
        set
        {
            // Send becomes enabled as soon as the draft has non-blank text, and disabled again
            // when it is cleared.
            if (SetProperty(ref _draftMessage, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public Guid? CurrentThreadId
    {
        get => _currentThreadId;
        private set => SetProperty(ref _currentThreadId, value);
    }

    public MentorThreadDto? SelectedThread
    {
        get => _selectedThread;
        set
        {
            if (SetProperty(ref _selectedThread, value))
            {
                // The task is discarded, so the setter returns before loading ends;
                // LoadMessagesForThreadAsync catches its own errors. Setting null also runs it,
                // which clears the view and CurrentThreadId.
                _ = LoadMessagesForThreadAsync();
            }
        }
    }

    public string PlanMarkdown
    {
        get => _planMarkdown;
        private set
        {
            if (SetProperty(ref _planMarkdown, value))
            {
                // HasPlanMarkdown is computed, so its change must be raised here by hand.
                OnPropertyChanged(nameof(HasPlanMarkdown));
            }
        }
    }

    public bool HasPlanMarkdown => !string.IsNullOrWhiteSpace(PlanMarkdown);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public ICommand SaveProfileCommand { get; }
    public ICommand SendMessageCommand { get; }
    public ICommand NewThreadCommand { get; }
    public ICommand QuickActionCommand { get; }
    public ICommand LoadThreadsCommand { get; }

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var profile = await _mentor.GetProfileAsync().ConfigureAwait(true);
            University = profile.University;
            Specialty = profile.Specialty;
            Disciplines = profile.Disciplines;
            // Runs inside this try, so a failure loading threads is reported under the profile
            // error message.
            await LoadThreadsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить профиль наставника").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveProfileAsync()
    {
        IsBusy = true;
        try
        {
            await _mentor.UpdateProfileAsync(new MentorProfileDto
            {
                University = University,
                Specialty = Specialty,
                Disciplines = Disciplines
            }).ConfigureAwait(true);
            _notifications.ShowSuccess("Профиль сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить профиль").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SendMessageAsync()
    {
        // While the subscription gate shows its subscribe button, the send does nothing.
        if (Subscription.ShowSubscribeButton)
        {
            return;
        }

        var text = DraftMessage.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The draft is cleared before the await so the input empties at once; the text survives
        // only as the user item that ChatAsync adds to Messages.
        DraftMessage = string.Empty;
        await ChatAsync(text).ConfigureAwait(true);
    }

    private Task NewThreadAsync()
    {
        // No server call is made; the next ChatAsync sends a null ThreadId. Setting SelectedThread
        // to null also runs LoadMessagesForThreadAsync, which clears the same state.
        CurrentThreadId = null;
        SelectedThread = null;
        Messages.Clear();
        PlanMarkdown = string.Empty;
        _notifications.ShowInfo("Новый диалог. Отправьте первое сообщение.");
        return Task.CompletedTask;
    }

    private async Task QuickActionAsync(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        // Unknown action names match no case and do nothing.
        switch (action)
        {
            case "plan":
                await GeneratePlanAsync().ConfigureAwait(true);
                break;
            case "explain":
                var explainPrompt = string.IsNullOrWhiteSpace(DraftMessage)
                    ? "Объясни тему из моего последнего вопроса простыми словами."
                    : DraftMessage;
                // The fallback prompt is written into the draft so the user sees what was sent.
                // For example, an empty draft sends the explain prompt with quick action
                // "explain", after which the draft is emptied.
                DraftMessage = explainPrompt;
                await ChatAsync(DraftMessage.Trim(), "explain").ConfigureAwait(true);
                DraftMessage = string.Empty;
                break;
            case "prepare":
                var prepPrompt = string.IsNullOrWhiteSpace(DraftMessage)
                    ? "Помоги подготовиться к занятию по моей специальности."
                    : DraftMessage;
                DraftMessage = prepPrompt;
                await ChatAsync(DraftMessage.Trim(), "prepare").ConfigureAwait(true);
                DraftMessage = string.Empty;
                break;
        }
    }

    private async Task GeneratePlanAsync()
    {
        // With an empty draft, the goal is built from Specialty; the plan length is fixed at four
        // weeks.
        var goal = string.IsNullOrWhiteSpace(DraftMessage)
            ? $"План обучения по специальности {Specialty}"
            : DraftMessage.Trim();

        IsBusy = true;
        try
        {
            var response = await _mentor.GeneratePlanAsync(new MentorPlanRequest
            {
                Goal = goal,
                Weeks = 4
            }).ConfigureAwait(true);

            if (!response.Success)
            {
                // The draft is kept on failure, so the user can retry; it is cleared only after a
                // plan arrives.
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            PlanMarkdown = response.PlanMarkdown;
            DraftMessage = string.Empty;
            _notifications.ShowSuccess("План обучения готов.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сформировать план").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ChatAsync(string message, string? quickAction = null)
    {
        IsBusy = true;
        try
        {
            // The user's line is shown before the request and stays even if the call fails.
            Messages.Add(new MentorMessageItem { Role = "user", Text = message });

            var response = await _mentor.ChatAsync(new MentorChatRequest
            {
                ThreadId = CurrentThreadId,
                Message = message,
                QuickAction = quickAction
            }).ConfigureAwait(true);

            if (!response.Success)
            {
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            // Adopting the server's id keeps later messages in the same thread, including the
            // first reply of a new dialog.
            CurrentThreadId = response.ThreadId;
            Messages.Add(new MentorMessageItem
            {
                Role = response.AssistantMessage.Role,
                Text = response.AssistantMessage.Content
            });

            await LoadThreadsAsync().ConfigureAwait(true);
            // Changing the selection reloads this thread's messages from the server, replacing the
            // items added above. If the list has no thread with that id, the selection becomes
            // null, which clears Messages and CurrentThreadId.
            SelectedThread = Threads.FirstOrDefault(t => t.Id == response.ThreadId);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка чата с наставником").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no try and does not touch IsBusy; exceptions go to the caller, and InitializeAsync and
    /// ChatAsync catch them.
    /// </summary>
    private async Task LoadThreadsAsync()
    {
        var threads = await _mentor.GetThreadsAsync().ConfigureAwait(true);
        // The same collection instance is cleared and refilled, so bindings to Threads stay
        // attached.
        Threads.Clear();
        foreach (var thread in threads)
        {
            Threads.Add(thread);
        }
    }

    private async Task LoadMessagesForThreadAsync()
    {
        // Cleared before the null check, so deselecting a thread also empties the view and the
        // plan.
        Messages.Clear();
        PlanMarkdown = string.Empty;

        if (SelectedThread is null)
        {
            CurrentThreadId = null;
            return;
        }

        CurrentThreadId = SelectedThread.Id;
        IsBusy = true;
        try
        {
            var messages = await _mentor.GetMessagesAsync(SelectedThread.Id).ConfigureAwait(true);
            foreach (var message in messages)
            {
                Messages.Add(new MentorMessageItem
                {
                    Role = message.Role,
                    Text = message.Content
                });
            }
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить сообщения").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The properties are typed as ICommand, so each is cast back to its concrete command type to
    /// raise the change; the generic command needs its own cast.
    /// </summary>
    private void RaiseCommandStates()
    {
        (SaveProfileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SendMessageCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (NewThreadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (QuickActionCommand as AsyncRelayCommand<string>)?.RaiseCanExecuteChanged();
        (LoadThreadsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

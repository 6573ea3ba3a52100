/*
 * Lists the assistant's past sessions and lets the user search, open or delete them. LoadAsync
 * fetches a page of sessions into Sessions, newest first. FilteredSessions is recomputed on every
 * read from SearchQuery, so each search change, reload or deletion raises its change notice by
 * hand. SelectedSession drives both commands: opening navigates to the screen for the session's
 * task type, and deleting removes it on the server and then locally.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core.DTO.Assistant;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class AssistantHistoryViewModel : ViewModelBase
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    /// <summary>
    /// Only receives route requests; OpenSession passes the route and no session data.
    /// </summary>
    private readonly ZENVEVAN.Core.Navigation.AssistantNavigationState _navigation;
    private readonly IErrorHandler _errorHandler;
    private bool _isLoading;
    private AssistantSessionDto? _selectedSession;
    private string _searchQuery = string.Empty;

    public AssistantHistoryViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ZENVEVAN.Core.Navigation.AssistantNavigationState navigation,
        IErrorHandler errorHandler)
    {
        _assistant = assistant;
        _navigation = navigation;
        _errorHandler = errorHandler;
        Sessions = new ObservableCollection<AssistantSessionDto>();
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        OpenSessionCommand = new RelayCommand<object>(OpenSession, CanOpenSession);
        // Delete needs only a selection, whatever its status, while opening also requires a
        // Completed session.
        DeleteSessionCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => SelectedSession is not null);
    }

    public ObservableCollection<AssistantSessionDto> Sessions { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                OnPropertyChanged(nameof(FilteredSessions));
            }
        }
    }

    public AssistantSessionDto? SelectedSession
    {
        get => _selectedSession;
        set
        {
            // CanExecute for both commands is re-queried only when SetProperty reports a change;
            // without this the buttons would keep their old enabled state.
            if (SetProperty(ref _selectedSession, value))
            {
                (OpenSessionCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                (DeleteSessionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// With a blank or whitespace query this returns the live Sessions collection itself. Otherwise
    /// it is a lazy case-insensitive match on title or task label. Example: the query "res" matches
    /// a title "Research" as well as any session whose label contains it.
    /// </summary>
    public IEnumerable<AssistantSessionDto> FilteredSessions
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SearchQuery))
            {
                return Sessions;
            }

            return Sessions.Where(s =>
                s.Title.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ||
                GetTaskLabel(s.TaskType).Contains(SearchQuery, StringComparison.OrdinalIgnoreCase));
        }
    }

    public ICommand RefreshCommand { get; }

    public ICommand OpenSessionCommand { get; }

    public ICommand DeleteSessionCommand { get; }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // Asks for page 1 of size 50, so at most 50 sessions appear, and re-sorts them by
            // CreatedAt descending. ConfigureAwait(true) resumes on the captured context, so the
            // bound collection is changed there.
            var page = await _assistant.GetSessionsAsync(null, 1, 50).ConfigureAwait(true);
            Sessions.Clear();
            foreach (var session in page.Items.OrderByDescending(s => s.CreatedAt))
            {
                Sessions.Add(session);
            }

            OnPropertyChanged(nameof(FilteredSessions));
        }
        catch (Exception ex)
        {
            // If the fetch itself throws, Sessions is left untouched and the error handler shows
            // the message.
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить историю помощника").ConfigureAwait(true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanOpenSession(object? parameter)
    {
        return SelectedSession is not null && SelectedSession.Status == AssistantSessionStatus.Completed;
    }

    private void OpenSession(object? parameter)
    {
        if (SelectedSession is null)
        {
            return;
        }

        // Task types without a screen map to null, and then nothing happens.
        var route = SelectedSession.TaskType switch
        {
            AssistantTaskType.DocumentAnalysis => AppRoute.Analysis,
            AssistantTaskType.DefensePrep => AppRoute.Defense,
            AssistantTaskType.PracticePack => AppRoute.SolveAssistant,
            AssistantTaskType.Exam => AppRoute.Exam,
            AssistantTaskType.Resume => AppRoute.Resume,
            AssistantTaskType.Interview => AppRoute.Interview,
            AssistantTaskType.Presentation => AppRoute.Presentation,
            AssistantTaskType.KnowledgeBase => AppRoute.Knowledge,
            AssistantTaskType.Mentor => AppRoute.Chat,
            _ => (AppRoute?)null
        };

        if (route is not null)
        {
            _navigation.RequestNavigate(route.Value);
        }
    }

    private async Task DeleteSelectedAsync()
    {
        if (SelectedSession is null)
        {
            return;
        }

        // The id is captured before the await, so a selection change during deletion cannot
        // redirect the local removal.
        var id = SelectedSession.Id;
        var ok = await _assistant.DeleteSessionAsync(id).ConfigureAwait(true);
        // A false result leaves the list and the selection unchanged, with no message.
        if (ok)
        {
            // Removal is by id rather than by reference, so the same session is still found after
            // a reload.
            var item = Sessions.FirstOrDefault(s => s.Id == id);
            if (item is not null)
            {
                Sessions.Remove(item);
            }

            SelectedSession = null;
            OnPropertyChanged(nameof(FilteredSessions));
        }
    }

    /// <summary>
    /// Also used by the search filter, so queries match these labels as well as titles.
    /// </summary>
    public static string GetTaskLabel(AssistantTaskType taskType)
    {
        return taskType switch
        {
            AssistantTaskType.DocumentAnalysis => "Анализ документа",
            AssistantTaskType.DefensePrep => "Подготовка к защите",
            AssistantTaskType.PracticePack => "Практика",
            AssistantTaskType.Resume => "Резюме",
            AssistantTaskType.Interview => "Собеседование",
            AssistantTaskType.Exam => "Экзамены",
            AssistantTaskType.Presentation => "Презентация",
            AssistantTaskType.KnowledgeBase => "База знаний",
            AssistantTaskType.Mentor => "AI-наставник",
            _ => taskType.ToString()
        };
    }

    public static string GetStatusLabel(AssistantSessionStatus status)
    {
        return status switch
        {
            AssistantSessionStatus.Completed => "Завершено",
            AssistantSessionStatus.Running => "Выполняется",
            AssistantSessionStatus.Failed => "Ошибка",
            _ => status.ToString()
        };
    }
}

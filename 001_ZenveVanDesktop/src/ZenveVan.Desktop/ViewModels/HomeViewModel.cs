/*
 * Backs the home screen. At construction it builds a fixed set of quick-action tiles. On refresh
 * it fills a recent-items list from two sources, generation history and assistant sessions, and
 * exposes loading and error state for binding. Navigation from tiles and items goes through
 * NavigateCommand to the shared navigation state's RequestNavigate. A one-slot semaphore keeps
 * refreshes from overlapping. A history failure sets LoadError, while an assistant failure is
 * swallowed and leaves only the history items.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Services;
using ZENVEVAN.Core.Models.Assistant;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels.Assistant;

namespace ZenveVan.Desktop.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IHistoryReadRepository _history;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly AssistantOptions _assistantOptions;
    private readonly AssistantNavigationState _navigation;
    private readonly Action<AppRoute> _navigate;
    private int _ballotBalance;
    private bool _isLoading;
    private string _loadError = string.Empty;
    /// <summary>
    /// One-slot gate: RefreshAsync takes it without waiting, so a refresh requested while another
    /// is running is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public string LoadError
    {
        get => _loadError;
        private set => SetProperty(ref _loadError, value);
    }

    public HomeViewModel(
        IAuthenticationService auth,
        IHistoryReadRepository history,
        IAssistantWorkflowOrchestrator assistant,
        AssistantOptions assistantOptions,
        AssistantNavigationState navigation)
    {
        _auth = auth;
        _history = history;
        _assistant = assistant;
        _assistantOptions = assistantOptions;
        _navigation = navigation;
        // Bound once to this navigation state's RequestNavigate, so every navigation from this
        // view model goes through that one instance.
        _navigate = navigation.RequestNavigate;
        QuickActions = new ObservableCollection<HomeQuickAction>();
        RecentItems = new ObservableCollection<HomeRecentItem>();
        // Accepts either an AppRoute or its name as a string, matched case-insensitively (for
        // example "history" selects AppRoute.History); any other parameter, including null or an
        // unknown name, is ignored.
        NavigateCommand = new RelayCommand<object?>(p =>
        {
            if (p is AppRoute route)
                _navigate(route);
            else if (p is string s && Enum.TryParse<AppRoute>(s, ignoreCase: true, out var parsed))
                _navigate(parsed);
        });
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Tiles are built only here, so their enabled state reflects the assistant options as they
        // stand at construction and is not recomputed on refresh.
        BuildQuickActions();
    }

    public ObservableCollection<HomeQuickAction> QuickActions { get; }
    public ObservableCollection<HomeRecentItem> RecentItems { get; }
    public ICommand NavigateCommand { get; }
    public ICommand RefreshCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public int BallotBalance
    {
        get => _ballotBalance;
        set
        {
            if (SetProperty(ref _ballotBalance, value))
                OnPropertyChanged(nameof(BalanceLabel));
        }
    }

    public string WelcomeTitle
    {
        get
        {
            // Uses the part of the email before the first '@'; a null email, or one that starts
            // with '@', falls back to the plain greeting.
            var email = _auth.UserEmail;
            var name = email?.Split('@').FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(name))
                return $"Добро пожаловать, {name}";
            return "Добро пожаловать";
        }
    }

    public string BalanceLabel => $"{BallotBalance} баллов";

    public async Task RefreshAsync()
    {
        // WaitAsync(0) returns false at once if another refresh holds the gate; returning here,
        // before IsLoading is touched, leaves the running refresh in control of that flag.
        if (!await _refreshGate.WaitAsync(0))
            return;
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            // Cleared up front, so if the history request throws, the list stays empty while
            // LoadError is shown.
            RecentItems.Clear();
            var genResult = await _history.GetPageAsync(page: 1, pageSize: 3);
            // At most three generation items, newest first; they are added before the assistant
            // items, so the list holds up to six entries grouped by source rather than merged by
            // date.
            foreach (var g in genResult.Items.OrderByDescending(g => g.Timestamp).Take(3))
                RecentItems.Add(new HomeRecentItem
                {
                    Title = g.Theme,
                    Subtitle = $"{g.WorkType} · {g.Timestamp:dd.MM.yyyy}",
                    Kind = "generation",
                    NavigateRoute = AppRoute.History
                });

            // Assistant failures are caught here so they neither set LoadError nor discard the
            // generation items already added.
            try
            {
                var assistantPage = await _assistant.GetSessionsAsync(null, page: 1, pageSize: 3);
                // Each session's task type picks the screen to open; a type not listed in the
                // switch opens History.
                foreach (var s in assistantPage.Items.OrderByDescending(s => s.CreatedAt).Take(3))
                    RecentItems.Add(new HomeRecentItem
                    {
                        Title = s.Title,
                        Subtitle = $"{AssistantHistoryViewModel.GetTaskLabel(s.TaskType)} · {s.CreatedAt:dd.MM.yyyy}",
                        Kind = "assistant",
                        NavigateRoute = s.TaskType switch
                        {
                            AssistantTaskType.DocumentAnalysis => AppRoute.Analysis,
                            AssistantTaskType.DefensePrep => AppRoute.Defense,
                            AssistantTaskType.PracticePack => AppRoute.SolveAssistant,
                            AssistantTaskType.Resume => AppRoute.Resume,
                            AssistantTaskType.Interview => AppRoute.Interview,
                            AssistantTaskType.Exam => AppRoute.Exam,
                            AssistantTaskType.Presentation => AppRoute.Presentation,
                            AssistantTaskType.KnowledgeBase => AppRoute.Knowledge,
                            AssistantTaskType.Mentor => AppRoute.Chat,
                            _ => AppRoute.History
                        }
                    });
            }
            catch
            {
                // Асинхронный помощник может быть временно недоступен.
            }

            // Raised only after a successful load, so bindings re-read the greeting and balance
            // text, for example after the signed-in email has changed.
            OnPropertyChanged(nameof(WelcomeTitle));
            OnPropertyChanged(nameof(BalanceLabel));
        }
        catch (Exception)
        {
            LoadError = "Не удалось загрузить последние работы. Нажмите «Обновить», чтобы повторить.";
        }
        finally
        {
            IsLoading = false;
            // Released in finally so a failed refresh does not block later ones; execution only
            // reaches here after the gate was taken.
            _refreshGate.Release();
        }
    }

    private void BuildQuickActions()
    {
        QuickActions.Clear();
        AddAction(AppRoute.Generation, "Генерация работы", "Создайте реферат, курсовую или отчёт.", "Icon.Sparkles", true);
        AddAction(AppRoute.Analysis, "Анализ документа", "Разбор сильных и слабых сторон работы.", "Icon.FileSearch", IsFeature(f => f.DocumentAnalysis));
        AddAction(AppRoute.Defense, "Подготовка к защите", "Вопросы, ответы и защитная речь.", "Icon.Shield", IsFeature(f => f.DefensePrep));
        AddAction(AppRoute.Solve, "Solve", "Ответ, решение и объяснение учебной задачи.", "Icon.Sparkles", true);
        AddAction(AppRoute.PreSubmission, "Проверка перед сдачей", "Проверить DOCX и безопасно исправить оформление.", "Icon.FileSearch", true);
        AddAction(AppRoute.Plus, "PLUS", "Презентация и речь на 5, 7 или 10 минут.", "Icon.Presentation", true);
        AddAction(AppRoute.Exam, "Экзамены", "Билеты и тесты для подготовки.", "Icon.ClipboardList", IsFeature(f => f.Exam));
        AddAction(AppRoute.Presentation, "Презентации", "Слайды для защиты и экспорт в PowerPoint.", "Icon.Presentation", IsFeature(f => f.Presentation));
        AddAction(AppRoute.Resume, "Резюме", "Конструктор резюме и письма.", "Icon.FileUser", IsFeature(f => f.Resume));
        AddAction(AppRoute.Interview, "Собеседование", "Тренажёр Q&A и симуляция.", "Icon.MessagesSquare", IsFeature(f => f.Interview));
    }

    private void AddAction(AppRoute route, string title, string description, string iconKey, bool enabled) =>
        QuickActions.Add(new HomeQuickAction
        {
            Route = route,
            Title = title,
            Description = description,
            IconKey = iconKey,
            IsEnabled = enabled
        });

    /// <summary>
    /// A feature tile is enabled only when the assistant as a whole is enabled and the selected
    /// flag is also set; tiles given a literal true stay enabled regardless of options.
    /// </summary>
    private bool IsFeature(Func<AssistantFeatureFlags, bool> selector) =>
        _assistantOptions.Enabled && selector(_assistantOptions.Features);
}

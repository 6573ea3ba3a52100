/*
 * Runs a knowledge base screen: a list of collections, the selected collection's documents, search
 * results and an answer to a question asked against the selected collection. Selecting a
 * collection, whether by the user, by LoadCollectionsAsync or by CreateCollectionAsync, starts a
 * document reload that also clears earlier results and the answer. Each command body sets IsBusy
 * while its call runs, and the IsBusy setter re-evaluates every command, so commands are disabled
 * while a call is in flight. InitializeAsync must be called for the first load, and Dispose
 * releases the owned subscription presenter.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.Interfaces;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class KnowledgeBaseViewModel : ViewModelBase, IDisposable
{
    private readonly IKnowledgeApiClient _knowledge;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;
    private KnowledgeCollectionDto? _selectedCollection;
    private string _searchQuery = string.Empty;
    private string _chatAnswer = string.Empty;
    private bool _isBusy;
    private string _newCollectionName = string.Empty;
    private string _newDocumentTitle = string.Empty;
    private string _newDocumentText = string.Empty;
    /// <summary>
    /// Brief is the default; the two radio-style properties below read and write this single value.
    /// </summary>
    private KnowledgeAnswerMode _answerMode = KnowledgeAnswerMode.Brief;

    public KnowledgeBaseViewModel(
        IKnowledgeApiClient knowledge,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
    {
        _knowledge = knowledge;
        _notifications = notifications;
        _errorHandler = errorHandler;
        Subscription = new SubscriptionGatePresenter(
            "KnowledgeBase",
            subscriptionAccess,
            subscriptionUi);

        Collections = new ObservableCollection<KnowledgeCollectionDto>();
        Documents = new ObservableCollection<KnowledgeDocumentDto>();
        SearchResults = new ObservableCollection<KnowledgeSearchResultItem>();

        // The CanExecute predicates mirror the guards inside the methods. All of them need IsBusy
        // false, every command except loading and creating needs a selected collection, and Search
        // and Ask need a non-blank query.
        LoadCollectionsCommand = new AsyncRelayCommand(LoadCollectionsAsync, () => !IsBusy);
        CreateCollectionCommand = new AsyncRelayCommand(CreateCollectionAsync,
            () => !IsBusy && !string.IsNullOrWhiteSpace(NewCollectionName));
        AddDocumentCommand = new AsyncRelayCommand(AddDocumentAsync,
            () => !IsBusy && SelectedCollection is not null);
        SearchCommand = new AsyncRelayCommand(SearchAsync,
            () => !IsBusy && SelectedCollection is not null && !string.IsNullOrWhiteSpace(SearchQuery));
        AskCommand = new AsyncRelayCommand(AskAsync,
            () => !IsBusy && SelectedCollection is not null && !string.IsNullOrWhiteSpace(SearchQuery));
    }

    public SubscriptionGatePresenter Subscription { get; }

    public void Dispose() => Subscription.Dispose();

    public ObservableCollection<KnowledgeCollectionDto> Collections { get; }

    public ObservableCollection<KnowledgeDocumentDto> Documents { get; }

    public ObservableCollection<KnowledgeSearchResultItem> SearchResults { get; }

    public KnowledgeCollectionDto? SelectedCollection
    {
        get => _selectedCollection;
        set
        {
            // The reload starts without being awaited; it clears Documents, SearchResults and
            // ChatAnswer synchronously before its first await, so stale data disappears at once.
            if (SetProperty(ref _selectedCollection, value))
            {
                _ = LoadDocumentsForSelectionAsync();
            }
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string ChatAnswer
    {
        get => _chatAnswer;
        private set => SetProperty(ref _chatAnswer, value);
    }

    public string NewCollectionName
    {
        get => _newCollectionName;
        set
        {
            if (SetProperty(ref _newCollectionName, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public string NewDocumentTitle
    {
        get => _newDocumentTitle;
        set => SetProperty(ref _newDocumentTitle, value);
    }

    public string NewDocumentText
    {
        get => _newDocumentText;
        set => SetProperty(ref _newDocumentText, value);
    }

    public KnowledgeAnswerMode AnswerMode
    {
        get => _answerMode;
        set
        {
            if (SetProperty(ref _answerMode, value))
            {
                OnPropertyChanged(nameof(IsDetailedAnswerMode));
                OnPropertyChanged(nameof(IsBriefAnswerMode));
                OnPropertyChanged(nameof(AnswerModeHint));
            }
        }
    }

    public bool IsBriefAnswerMode
    {
        get => AnswerMode == KnowledgeAnswerMode.Brief;
        set
        {
            // Setting false is ignored, so a radio button being unchecked does not change the
            // mode; only the button that becomes checked sets AnswerMode, whose setter raises both
            // flags and the hint.
            if (value)
            {
                AnswerMode = KnowledgeAnswerMode.Brief;
            }
        }
    }

    public bool IsDetailedAnswerMode
    {
        get => AnswerMode == KnowledgeAnswerMode.Detailed;
        set
        {
            if (value)
            {
                AnswerMode = KnowledgeAnswerMode.Detailed;
            }
        }
    }

    /// <summary>
    /// The hint text follows the mode; the view is notified of changes through the AnswerMode
    /// setter.
    /// </summary>
    public string AnswerModeHint =>
        AnswerMode == KnowledgeAnswerMode.Detailed
            ? "Развёрнутый ответ — 1 балл (Grok 4.3)"
            : "Краткий ответ — бесплатно (Grok 4.3)";

    public bool IsBusy
    {
        get => _isBusy;
        // Every command's CanExecute reads IsBusy, so a real change re-queries all of them.
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public ICommand LoadCollectionsCommand { get; }
    public ICommand CreateCollectionCommand { get; }
    public ICommand AddDocumentCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand AskCommand { get; }

    /// <summary>
    /// Awaiting this also awaits the automatic selection of the first collection, but not the
    /// document reload that the selection starts.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadCollectionsAsync().ConfigureAwait(true);
    }

    private async Task LoadCollectionsAsync()
    {
        IsBusy = true;
        try
        {
            var list = await _knowledge.GetCollectionsAsync().ConfigureAwait(true);
            // The list is cleared only after the fetch succeeds, so on an error the previous
            // collections remain.
            Collections.Clear();
            foreach (var item in list)
            {
                Collections.Add(item);
            }

            // An existing selection is kept across reloads; otherwise the first collection is
            // picked, which triggers its document load. An empty list leaves nothing selected.
            if (SelectedCollection is null && Collections.Count > 0)
            {
                SelectedCollection = Collections[0];
            }
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить коллекции").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateCollectionAsync()
    {
        IsBusy = true;
        try
        {
            // The name is trimmed here; the CanExecute check has already rejected a blank name.
            var created = await _knowledge.CreateCollectionAsync(new CreateKnowledgeCollectionRequest
            {
                Name = NewCollectionName.Trim()
            }).ConfigureAwait(true);

            // The new collection is appended locally instead of reloading the list, and selecting
            // it starts a document load for it. Clearing the name disables the create command
            // again.
            Collections.Add(created);
            SelectedCollection = created;
            NewCollectionName = string.Empty;
            _notifications.ShowSuccess("Коллекция создана.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось создать коллекцию").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddDocumentAsync()
    {
        if (SelectedCollection is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var doc = await _knowledge.AddDocumentAsync(
                SelectedCollection.Id,
                new AddKnowledgeDocumentRequest
                {
                    Title = string.IsNullOrWhiteSpace(NewDocumentTitle) ? "Документ" : NewDocumentTitle.Trim(),
                    PlainText = NewDocumentText
                }).ConfigureAwait(true);

            // The returned document is appended to the current list instead of reloading it.
            Documents.Add(doc);
            NewDocumentTitle = string.Empty;
            NewDocumentText = string.Empty;
            _notifications.ShowSuccess("Документ добавлен.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось добавить документ").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SearchAsync()
    {
        if (SelectedCollection is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Results replace the previous set only after the call succeeds; an exception leaves
            // the earlier results on screen.
            var results = await _knowledge.SearchAsync(SelectedCollection.Id, SearchQuery.Trim()).ConfigureAwait(true);
            SearchResults.Clear();
            foreach (var item in results)
            {
                SearchResults.Add(item);
            }
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось выполнить поиск").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AskAsync()
    {
        // The subscription gate is checked here rather than in the CanExecute of AskCommand, so
        // while the subscribe button is shown the command stays enabled but does nothing.
        if (Subscription.ShowSubscribeButton)
        {
            return;
        }

        if (SelectedCollection is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The trimmed search box text doubles as the question and is sent with the chosen
            // answer mode.
            var response = await _knowledge.QueryAsync(
                SelectedCollection.Id,
                new KnowledgeQueryRequest
                {
                    Question = SearchQuery.Trim(),
                    AnswerMode = AnswerMode
                }).ConfigureAwait(true);

            // A reported failure is mapped to a user message, and the previous answer is left
            // unchanged.
            if (!response.Success)
            {
                _notifications.ShowError(
                    AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            ChatAnswer = response.Answer;
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось задать вопрос").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadDocumentsForSelectionAsync()
    {
        Documents.Clear();
        SearchResults.Clear();
        // Clearing happens before the null check, so deselecting a collection also empties the
        // documents, results and answer.
        ChatAnswer = string.Empty;
        if (SelectedCollection is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var docs = await _knowledge.GetDocumentsAsync(SelectedCollection.Id).ConfigureAwait(true);
            foreach (var doc in docs)
            {
                Documents.Add(doc);
            }
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить документы").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called from the IsBusy, SearchQuery and NewCollectionName setters, the inputs that the
    /// predicates read; a change of selection reaches it through IsBusy when a document reload
    /// runs.
    /// </summary>
    private void RaiseCommandStates()
    {
        (LoadCollectionsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CreateCollectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AddDocumentCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SearchCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AskCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}

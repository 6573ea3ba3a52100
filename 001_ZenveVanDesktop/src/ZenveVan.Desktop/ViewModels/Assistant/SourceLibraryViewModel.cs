/*
 * Keeps a personal source library in step with the server. It loads collections and documents,
 * filters them into visible lists, and uploads, edits, deletes, indexes, questions and fully
 * analyses documents. It also manages a scientific workspace of catalog sources and their
 * processing. Most commands go through Run, which allows one operation at a time, sets IsBusy,
 * applies a timeout linked to the lifetime token and turns failures into Status text. Setting
 * WorkspaceQuery or FileCategory starts SearchWorkspace instead, which waits briefly, then
 * searches the library index and the external catalogs together. A version counter drops stale
 * replies, and Filter updates the bound lists in place rather than rebuilding them.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Input;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed class SourceLibraryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Client used for every server call in this view model; it is given to the constructor and
    /// never replaced.
    /// </summary>
    private readonly SourceLibraryClient _api;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Cancelled only in Dispose. Every operation token is linked to it, so disposal cancels
    /// anything in flight, and handlers check it to avoid writing status after disposal.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _busy;
    private string _status = "Добавьте книгу, чтобы сохранить её в личной библиотеке.";
    private string _query = "";
    private string _collectionName = "";
    private string _title = "";
    private string _documentFilter = "";
    private string _answer = "";
    private KnowledgeCollectionDto? _collection;
    private SourceDocumentDto? _selected;
    /// <summary>
    /// When non-empty, AskAsync sends these ids, sorted, instead of the single selected document.
    /// </summary>
    public Guid[] SelectedSourceIds { get; set; } = Array.Empty<Guid>();
    public string Answer { get => _answer; private set => SetProperty(ref _answer, value); }
    /// <summary>
    /// Fragments cited by the current answer; ExportText numbers them as S1, S2 and so on.
    /// </summary>
    public ObservableCollection<KnowledgeSearchResultItem> AnswerSources { get; } = [];
    /// <summary>
    /// Question texts asked in this session, each added only once and only after a successful
    /// answer.
    /// </summary>
    public ObservableCollection<string> Questions { get; } = [];
    public ObservableCollection<SourceQuestionDto> QuestionHistory { get; } = [];
    public ObservableCollection<KnowledgeCollectionDto> Collections { get; } = [];
    public ObservableCollection<SourceDocumentDto> Documents { get; } = [];
    /// <summary>
    /// Subset of Documents that passes the collection, category, title and workspace-query filters;
    /// FilterWorkspace keeps it current with in-place moves.
    /// </summary>
    public ObservableCollection<SourceDocumentDto> VisibleDocuments { get; } = [];
    /// <summary>
    /// Fragments of the selected document: LoadSelectionAsync loads the first page and MoreAsync
    /// appends later pages.
    /// </summary>
    public ObservableCollection<SourceFragmentDto> Fragments { get; } = [];
    public ObservableCollection<SourceSearchHit> SearchResults { get; } = [];

    /// <summary>
    /// Each selection change cancels the previous fragment load and bumps _selectionVersion, so a
    /// slower earlier reply cannot fill Fragments for a newer selection.
    /// </summary>
    private CancellationTokenSource? _selectionLoad;
    private int _selectionVersion;
    private bool _initialized;
    /// <summary>
    /// Kept between calls so that asking the same question about the same ids again resends the
    /// same request object.
    /// </summary>
    private SourceQueryRequest? _pendingQuestion;
    /// <summary>
    /// Reused while the quote's document and fingerprint stay the same, so a retry keeps the
    /// generated request id described at AnalysisTimeout.
    /// </summary>
    private SourceAnalysisRequest? _pendingAnalysis;
    /// <summary>
    /// Token source of the operation currently inside Run, which lets CancelOperation reach it; Run
    /// resets it to null when the operation ends.
    /// </summary>
    private CancellationTokenSource? _running;
    public ICommand RefreshCommand { get; }
    public ICommand UploadCommand { get; }
    public ICommand CreateCollectionCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand MoreCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand FavoriteCommand { get; }
    public ICommand IndexCommand { get; }
    private string _scientificQuery = "";
    private string _scientificYearFrom = "";
    private string _scientificYearTo = "";
    private string _scientificType = "";
    private bool _scientificOpenOnly;
    private readonly IUserNotificationHubClient? _scientificNotifications;
    /// <summary>
    /// Work and selection pair whose processing ProcessScientificAsync is polling; the notification
    /// handler shows progress only for this pair.
    /// </summary>
    private (Guid WorkId, Guid SelectionId)? _activeScientific;
    public int ScientificPage { get; private set; } = 1;
    public ObservableCollection<AcademicSource> ScientificResults { get; } = [];
    public ObservableCollection<ScientificSelectionDto> ScientificSelections { get; } = [];
    /// <summary>
    /// Catalog results for the workspace search, ordered by relevance; UpdateBooks edits this list
    /// in place to match each new result set.
    /// </summary>
    public ObservableCollection<AcademicSource> WorkspaceBooks { get; } = [];
    public AcademicSource? SelectedWorkspaceBook
    {
        get => _selectedWorkspaceBook;
        private set => SetProperty(ref _selectedWorkspaceBook, value);
    }

    /// <summary>
    /// Clears the document selection first, so a file and a catalog book are never previewed
    /// together; clearing SelectedDocument also empties Fragments through LoadSelectionAsync.
    /// </summary>
    public void PreviewWorkspaceBook(AcademicSource source)
    {
        SelectedDocument = null;
        SelectedWorkspaceBook = source;
    }

    public void CloseWorkspaceBook() => SelectedWorkspaceBook = null;
    private AcademicSource? _selectedWorkspaceBook;
    /// <summary>
    /// Single-slot semaphore that makes WorkspaceForBooks run one call at a time, so overlapping
    /// searches do not each create a workspace or load selections twice.
    /// </summary>
    private readonly SemaphoreSlim _workspaceInitialization = new(1, 1);
    public ObservableCollection<WorkspaceSourceRow> WorkspaceResults { get; } = [];
    /// <summary>
    /// Set only after a successful selection load; a failed load leaves it false, so the next
    /// catalog search tries again.
    /// </summary>
    private bool _workspaceSelectionsLoaded;
    /// <summary>
    /// Signature of the query and category whose catalog results are in WorkspaceBooks; a repeat of
    /// that signature keeps those results while providers answer.
    /// </summary>
    private string? _lastCatalogQuery;
    /// <summary>
    /// Query whose content matches are kept; _contentMatches is cleared only when the query text
    /// changes.
    /// </summary>
    private string? _lastLocalQuery;
    /// <summary>
    /// When true, FilterWorkspace stops narrowing files by the query, so the files already loaded
    /// stay visible after the local search fails.
    /// </summary>
    private bool _localSearchFailed;

    /// <summary>
    /// Returns the scientific workspace id used for catalog searches, taking the first existing
    /// workspace or creating one. It also loads that workspace's saved selections the first time;
    /// failures other than cancellation are ignored and retried on a later search.
    /// </summary>
    private async Task<Guid> WorkspaceForBooks(CancellationToken token)
    {
        await _workspaceInitialization.WaitAsync(token);
        try
        {
            // Asks the server only while no id is known; an empty or missing id then makes the
            // next line create a workspace.
            ScientificWorkId ??= (await _api.ScientificWorkspaces(token)).FirstOrDefault();
            if (ScientificWorkId is null || ScientificWorkId == Guid.Empty)
                ScientificWorkId = await _api.CreateScientificWorkspace(token);
            if (!_workspaceSelectionsLoaded)
            {
                try
                {
                    // Replaces ScientificSelections wholesale with the server's current list for
                    // this workspace.
                    var linked = await _api.ScientificSources(ScientificWorkId!.Value, token);
                    ScientificSelections.Clear();
                    foreach (var item in linked) ScientificSelections.Add(item);
                    _workspaceSelectionsLoaded = true;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception) { }
            }
            return ScientificWorkId.Value;
        }
        finally { _workspaceInitialization.Release(); }
    }

    /// <summary>
    /// A query under three characters after trimming, or a category outside all, books and articles
    /// (such as PDF), clears the catalog list and preview and makes no calls. Otherwise matching
    /// saved selections are shown first, then each provider's reply replaces that provider's
    /// earlier entries.
    /// </summary>
    private async Task SearchWorkspaceBooks(string query, int version, CancellationToken token)
    {
        if (query.Trim().Length < 3 || FileCategory is not ("Все" or "Книги" or "Статьи" or "Научные статьи"))
        {
            WorkspaceBooks.Clear();
            CloseWorkspaceBook();
            SyncWorkspaceResults();
            return;
        }
        var work = await WorkspaceForBooks(token);
        var normalized = SourceSearchTypes.Query(query);
        // For example, query "climate" with category "Книги" gives the signature "climate|Книги";
        // if it equals _lastCatalogQuery, the current books are kept as the starting list so
        // results do not flicker.
        var signature = normalized + "|" + FileCategory;
        Filter();
        var found = signature == _lastCatalogQuery ? WorkspaceBooks.ToList() : [];
        // Saved workspace sources that match by title, author, DOI or ISBN; their ids are
        // protected from removal when a provider reply arrives.
        var savedSources = ScientificSelections.Where(x => MatchesSource(x.Source, query)).Select(x => x.Source).ToArray();
        var savedIdSet = savedSources.Select(x => x.SourceId).ToHashSet();
        foreach (var source in savedSources) if (!found.Any(x => SameCatalogSource(x, source))) found.Add(source);
        // Shows saved matches at once, before any provider responds.
        if (savedSources.Length > 0) UpdateBooks(found);
        // The books category maps to type "book", the two article categories to "article", and all
        // to null, meaning no type filter.
        var selectedType = FileCategory == "Книги" ? "book" : FileCategory is "Статьи" or "Научные статьи" ? "article" : null;
        // Article categories skip OpenLibrary; the other allowed categories query all three
        // providers.
        string[] providers = FileCategory is "Статьи" or "Научные статьи" ? ["OpenAlex", "Crossref"] : ["OpenAlex", "Crossref", "OpenLibrary"];
        // Providers are queried concurrently. Each handles its own failure, so one failing
        // provider does not stop the others or fail the whole WhenAll.
        await Task.WhenAll(providers.Select(async provider =>
        {
            try
            {
                var result = await _api.LibrarySearch(provider, new ScientificSearchRequest { WorkId = work, Query = normalized, Type = selectedType }, token);
                // Drops the reply if a newer search has started or this search was cancelled.
                if (version != _searchVersion || token.IsCancellationRequested) return;
                // A reply that has warnings but no sources leaves that provider's earlier entries
                // in place; any other reply replaces them.
                if (result.Warnings.Count == 0 || result.Sources.Count > 0)
                {
                    // The lock keeps updates to the shared found list from the provider callbacks
                    // one at a time.
                    lock (found)
                    {
                        _lastCatalogQuery = signature;
                        // Removes this provider's earlier entries, recognised by provenance or by
                        // an id prefixed with the lower-case provider name and a colon (for
                        // example "crossref:"). Saved sources are never removed here.
                        found.RemoveAll(x => !savedIdSet.Contains(x.SourceId)
                            && (x.Provenance.Any(p => p.Provider == provider) || x.SourceId.StartsWith(provider.ToLowerInvariant() + ":", StringComparison.Ordinal)));
                        found.AddRange(result.Sources);
                        // Deduplicates with SameCatalogSource, keeping the first occurrence, so
                        // saved and earlier entries win over later duplicates.
                        var unique = new List<AcademicSource>();
                        foreach (var source in found)
                            if (!unique.Any(x => SameCatalogSource(x, source))) unique.Add(source);
                        // OrderByDescending is stable, so sources with equal scores keep their
                        // merged order.
                        UpdateBooks(unique.OrderByDescending(x => Relevance(x, query)).ToArray());
                    }
                }
                // Warnings are reported even when the provider also returned sources.
                if (result.Warnings.Count > 0) AddSearchWarning(CatalogWarning(provider, result.Warnings));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                // A failure other than cancellation is reported only for the current search, and
                // the other providers' results stay.
                if (version == _searchVersion) AddSearchWarning($"{provider}: не удалось обновить результаты. Остальные источники доступны.");
            }
        }));
    }

    /// <summary>
    /// Maps warning codes to a readable reason, checked in this order: budget not verified, then
    /// limit, quota or 429, then timeout, otherwise a generic outage. For example, the warnings
    /// ["http 429"] give the rate-limit reason.
    /// </summary>
    private static string CatalogWarning(string provider, IReadOnlyList<string> warnings)
    {
        var joined = string.Join(" ", warnings);
        var reason = joined.Contains("provider_budget_unverified", StringComparison.Ordinal) ? "не настроен или не удалось подтвердить бесплатный лимит"
            : joined.Contains("limit", StringComparison.Ordinal) || joined.Contains("quota", StringComparison.Ordinal) || joined.Contains("429", StringComparison.Ordinal) ? "временно достигнут лимит запросов; повторите позже"
            : joined.Contains("timeout", StringComparison.Ordinal) ? "не ответил вовремя" : "временно недоступен";
        return $"{provider}: {reason}. Остальные источники доступны.";
    }

    /// <summary>
    /// Appends with a space so that messages from several providers accumulate; SearchWorkspace
    /// clears SearchError at the start of each search.
    /// </summary>
    private void AddSearchWarning(string message) =>
        SearchError = string.IsNullOrEmpty(SearchError) ? message : SearchError + " " + message;

    /// <summary>
    /// Scores for ordering: an exact DOI or ISBN scores 120, an exact title 100, a title prefix 60,
    /// a title substring 40, an author substring 30, otherwise 0. For example, query "Deep
    /// Learning" against title "Deep Learning with Python" scores 60. The ISBN check here compares
    /// whole strings, hyphens included.
    /// </summary>
    private static int Relevance(AcademicSource source, string query)
    {
        var normalized = SourceSearchTypes.Query(query);
        // Точное совпадение по DOI/ISBN и по автору ранжируются отдельно.
        if (string.Equals(source.Doi, normalized, StringComparison.OrdinalIgnoreCase) || source.Isbns.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return 120;
        if (string.Equals(source.Title, normalized, StringComparison.CurrentCultureIgnoreCase)) return 100;
        if (source.Title.StartsWith(normalized, StringComparison.CurrentCultureIgnoreCase)) return 60;
        if (source.Title.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)) return 40;
        return source.AuthorsLabel.Contains(normalized, StringComparison.CurrentCultureIgnoreCase) ? 30 : 0;
    }

    /// <summary>
    /// Title and author match as substrings in the current culture, ignoring case. DOI matches as a
    /// substring. ISBNs are compared with hyphens removed on both sides, so "978-3-16" matches
    /// "978316".
    /// </summary>
    private static bool MatchesSource(AcademicSource source, string query)
    {
        var normalized = SourceSearchTypes.Query(query);
        return source.Title.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)
            || source.AuthorsLabel.Contains(normalized, StringComparison.CurrentCultureIgnoreCase)
            || source.Doi?.Contains(normalized, StringComparison.OrdinalIgnoreCase) == true
            || source.Isbns.Any(x => x.Replace("-", "").Equals(normalized.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Two entries are the same catalog source if their ids match, if both share a DOI ignoring
    /// case (only when a has one), or if both are books sharing any ISBN.
    /// </summary>
    private static bool SameCatalogSource(AcademicSource a, AcademicSource b) =>
        a.SourceId == b.SourceId
        || a.Doi is { } doi && doi.Equals(b.Doi, StringComparison.OrdinalIgnoreCase)
        || SourceSearchTypes.Normalize(a.Type) == "book" && SourceSearchTypes.Normalize(b.Type) == "book"
            && a.Isbns.Intersect(b.Isbns, StringComparer.OrdinalIgnoreCase).Any();

    /// <summary>
    /// Identity key for list matching: "doi:" plus the lower-case DOI, else "isbn:" plus the first
    /// ISBN, else the raw SourceId.
    /// </summary>
    private static string SourceIdentity(AcademicSource source) =>
        source.Doi is { } doi ? "doi:" + doi.ToLowerInvariant() : source.Isbns.FirstOrDefault()?.Insert(0, "isbn:") ?? source.SourceId;

    /// <summary>
    /// Reshapes WorkspaceBooks into the order of found without clearing it. Entries whose identity
    /// is absent are removed first, then each position gets an insert or a move. Bound items stay
    /// stable, and the preview follows the same book or closes if it is gone.
    /// </summary>
    private void UpdateBooks(IReadOnlyList<AcademicSource> found)
    {
        var selected = SelectedWorkspaceBook;
        for (var i = WorkspaceBooks.Count - 1; i >= 0; i--)
            if (!found.Any(x => SourceIdentity(x) == SourceIdentity(WorkspaceBooks[i]))) WorkspaceBooks.RemoveAt(i);
        for (var i = 0; i < found.Count; i++)
        {
            // ObservableCollection has no FindIndex, so a list snapshot is searched on each step.
            var existing = WorkspaceBooks.ToList().FindIndex(x => SourceIdentity(x) == SourceIdentity(found[i]));
            if (existing < 0) WorkspaceBooks.Insert(i, found[i]);
            else if (existing != i) WorkspaceBooks.Move(existing, i);
        }
        // Re-finds the previewed book by SameCatalogSource; if nothing matches, the preview
        // becomes null.
        if (selected != null) SelectedWorkspaceBook = WorkspaceBooks.FirstOrDefault(x => SameCatalogSource(x, selected));
        SyncWorkspaceResults();
        OnPropertyChanged(nameof(WorkspaceSummary));
    }

    /// <summary>
    /// Builds the combined rows: visible files first, then catalog books not already linked to a
    /// visible file. It uses the same remove-then-insert-or-move pattern as UpdateBooks, keyed by
    /// row Key.
    /// </summary>
    private void SyncWorkspaceResults()
    {
        // Source ids of selections whose stored document is visible; such books appear only as
        // their file row.
        var linked = ScientificSelections.Where(x => x.DocumentId.HasValue && VisibleDocuments.Any(d => d.Id == x.DocumentId)).Select(x => x.Source.SourceId).ToHashSet();
        var wanted = VisibleDocuments.Select(x => new WorkspaceSourceRow(x, null))
            .Concat(WorkspaceBooks.Where(x => !linked.Contains(x.SourceId)).Select(x => new WorkspaceSourceRow(null, x))).ToArray();
        for (var i = WorkspaceResults.Count - 1; i >= 0; i--)
            if (!wanted.Any(x => x.Key == WorkspaceResults[i].Key)) WorkspaceResults.RemoveAt(i);
        for (var i = 0; i < wanted.Length; i++)
        {
            var existing = WorkspaceResults.ToList().FindIndex(x => x.Key == wanted[i].Key);
            if (existing < 0) WorkspaceResults.Insert(i, wanted[i]);
            else
            {
                if (existing != i) WorkspaceResults.Move(existing, i);
                // A row whose document or source differs from the wanted row is replaced, so
                // bindings pick up the new data.
                if (WorkspaceResults[i].Document != wanted[i].Document || WorkspaceResults[i].Source != wanted[i].Source)
                    WorkspaceResults[i] = wanted[i];
            }
        }
    }

    /// <summary>
    /// Subscribes to processing notifications only when a hub client is given, and Dispose
    /// unsubscribes. Every command's can-execute check includes !IsBusy, so all commands are
    /// disabled while Run holds an operation.
    /// </summary>
    public SourceLibraryViewModel(SourceLibraryClient api, IDialogService dialogs, IUserNotificationHubClient? notifications = null)
    {
        _api = api;
        _dialogs = dialogs;
        _scientificNotifications = notifications;
        if (notifications is not null)
            notifications.ScientificProcessingUpdated += ScientificUpdated;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        UploadCommand = new AsyncRelayCommand(UploadAsync, () => !IsBusy && SelectedCollection is not null);
        CreateCollectionCommand = new AsyncRelayCommand(CreateAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(NewCollectionName));
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Query));
        MoreCommand = new AsyncRelayCommand(MoreAsync, () => !IsBusy && SelectedDocument is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && SelectedDocument is not null && SelectedCollection is not null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedDocument is not null);
        FavoriteCommand = new AsyncRelayCommand(FavoriteAsync, () => !IsBusy && SelectedDocument is not null);
        IndexCommand = new AsyncRelayCommand(IndexAsync, () => !IsBusy && SelectedDocument is not null);
    }
    /// <summary>
    /// Changing IsBusy, Query, NewCollectionName or SelectedCollection re-evaluates every command's
    /// can-execute state.
    /// </summary>
    public bool IsBusy { get => _busy; private set { SetProperty(ref _busy, value); RaiseCommandStates(); } }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Query { get => _query; set { SetProperty(ref _query, value); RaiseCommandStates(); } }
    public string NewCollectionName { get => _collectionName; set { SetProperty(ref _collectionName, value); RaiseCommandStates(); } }
    public string DocumentTitle { get => _title; set => SetProperty(ref _title, value); }
    /// <summary>
    /// Refilters locally at once, with no server call.
    /// </summary>
    public string DocumentFilter { get => _documentFilter; set { SetProperty(ref _documentFilter, value); Filter(); } }
    public KnowledgeCollectionDto? SelectedCollection { get => _collection; set { SetProperty(ref _collection, value); RaiseCommandStates(); } }
    /// <summary>
    /// Acts only on a real change: it copies the title into the editable DocumentTitle, refreshes
    /// commands and starts a fragment load without awaiting it; LoadSelectionAsync handles its own
    /// errors.
    /// </summary>
    public SourceDocumentDto? SelectedDocument
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                DocumentTitle = value?.Title ?? "";
                RaiseCommandStates();
                _ = LoadSelectionAsync();
            }
        }
    }
    /// <summary>
    /// After one successful refresh this does nothing; a failed refresh leaves _initialized false,
    /// so the next call tries again.
    /// </summary>
    public Task InitializeAsync() => _initialized ? Task.CompletedTask : RefreshAsync();

    /// <summary>
    /// Entry point for commands. A call made while busy returns at once without running. The
    /// default timeout is 100 seconds; analysis and indexing pass 25 minutes and scientific
    /// processing passes 5 minutes. Exceptions become Status messages, picked by type and HTTP
    /// status.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> operation, TimeSpan? timeoutDuration = null)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Linked to _lifetime, so Dispose cancels it too; it is disposed when the try ends,
            // and finally clears _running.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _running = timeout;
            timeout.CancelAfter(timeoutDuration ?? TimeSpan.FromSeconds(100));
            await operation(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // After disposal no status is written.
            if (!_lifetime.IsCancellationRequested)
                Status = "Операция отменена или превысила время ожидания. Сохранённые источники доступны после обновления.";
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            Status = "Нет доступа к источнику. Проверьте, в какой аккаунт вы вошли.";
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            Status = "На этом сервере библиотека источников ещё недоступна.";
        }
        catch (HttpRequestException)
        {
            Status = "Не удалось обратиться к библиотеке. Проверьте подключение и повторите.";
        }
        catch (InvalidDataException ex) when (ex.Message == "Введите год числом.")
        {
            // Only ParseYear's exact message is shown verbatim; any other InvalidDataException
            // falls through to the generic message below.
            Status = ex.Message;
        }
        catch (Exception)
        {
            Status = "Не удалось обработать источник. Поддерживаются PDF с текстом, DOCX, TXT и Markdown до 10 МБ.";
        }
        finally
        {
            _running = null;
            IsBusy = false;
        }
    }
    public Task RefreshAsync() => Run(async token =>
    {
        // Reload must finish before _initialized is set, so a failed load leaves the view
        // uninitialised.
        await Reload(token);
        _initialized = true;
        Status = Documents.Count == 0 ? "Библиотека пуста. Создайте коллекцию и добавьте книгу." : $"Источников: {Documents.Count}. Оригиналы и индекс сохранены на сервере.";
    });
    /// <summary>
    /// Fetches collections and documents before touching any list, so a failed fetch leaves the old
    /// lists intact. It rebuilds both lists and restores the selections by id. The collection falls
    /// back to the first one; the document becomes null if it is no longer visible. Question
    /// history is fetched last.
    /// </summary>
    private async Task Reload(CancellationToken token)
    {
        var collections = await _api.Collections(token);
        var documents = await _api.Documents(token);
        var collectionId = SelectedCollection?.Id;
        var id = SelectedDocument?.Id;
        Collections.Clear();
        foreach (var c in collections) Collections.Add(c);
        SelectedCollection = Collections.FirstOrDefault(c => c.Id == collectionId) ?? Collections.FirstOrDefault();
        Documents.Clear();
        foreach (var d in documents) Documents.Add(d);
        // Filtering first means the previous document is looked up only among visible documents.
        Filter();
        SelectedDocument = VisibleDocuments.FirstOrDefault(d => d.Id == id);
        var history = await _api.Questions(token);
        QuestionHistory.Clear();
        foreach (var item in history) QuestionHistory.Add(item);
    }
    /// <summary>
    /// Every refilter goes through FilterWorkspace.
    /// </summary>
    private void Filter() => FilterWorkspace();

    /// <summary>
    /// After the reload, First throws if the new collection is missing, and Run reports that with
    /// its generic message.
    /// </summary>
    private Task CreateAsync() => Run(async token =>
    {
        var created = await _api.CreateCollection(NewCollectionName, token);
        NewCollectionName = "";
        await Reload(token);
        SelectedCollection = Collections.First(c => c.Id == created.Id);
        CollectionFilter = created.Id;
        Status = "Коллекция создана.";
    });

    /// <summary>
    /// The destination is captured at the start, so changing the selection mid-upload does not
    /// redirect files. Files upload one at a time in order; a failure stops the rest, and earlier
    /// files stay uploaded. Only the last uploaded document is selected.
    /// </summary>
    private Task UploadAsync() => Run(async token =>
    {
        var destination = SelectedCollection;
        if (destination is null) return;
        SourceDocumentDto? uploaded = null;
        var files = await _dialogs.OpenFileDialogAsync("Источники|*.pdf;*.docx;*.txt;*.md", true, token);
        // A cancelled dialog returns null and nothing is uploaded.
        if (files is null) return;
        foreach (var file in files)
        {
            Status = "Обрабатываем: " + Path.GetFileName(file);
            uploaded = await _api.Upload(destination.Id, file, token);
        }
        // These resets make the new document visible after the reload; clearing WorkspaceQuery
        // also starts an empty search, which clears catalog results.
        WorkspaceQuery = "";
        FileCategory = "Все";
        CollectionFilter = destination.Id;
        await Reload(token);
        if (uploaded != null) SelectedDocument = Documents.FirstOrDefault(d => d.Id == uploaded.Id);
        Status = "Источники сохранены. Повторная загрузка того же файла использует готовый документ.";
    });

    /// <summary>
    /// Runs without being awaited from the SelectedDocument setter. It cancels the previous load,
    /// bumps the version, clears Fragments and loads from index 0. A stale reply is ignored, and on
    /// success the status reports how many pages have no extracted text.
    /// </summary>
    private async Task LoadSelectionAsync()
    {
        _selectionLoad?.Cancel();
        _selectionLoad?.Dispose();
        var selectionLoad = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _selectionLoad = selectionLoad;
        var version = ++_selectionVersion;
        var document = SelectedDocument;
        Fragments.Clear();
        // With nothing selected, Fragments stays empty.
        if (document is null) return;
        try
        {
            var items = await _api.Fragments(document.Id, 0, selectionLoad.Token);
            if (version != _selectionVersion || _lifetime.IsCancellationRequested) return;
            foreach (var fragment in items) Fragments.Add(fragment);
            Status = document.UnreadablePages > 0 ? $"Требуется OCR: страниц без извлечённого текста — {document.UnreadablePages}. Они не участвуют в поиске." : "Открыт извлечённый текст. Оригинал PDF доступен отдельно.";
        }
        catch (Exception)
        {
            if (!_lifetime.IsCancellationRequested && version == _selectionVersion) Status = "Не удалось открыть содержимое источника.";
        }
    }
    /// <summary>
    /// The next start index is the highest loaded Index plus one; fragments 0 to 19 ask for 20. The
    /// reply is discarded if the selection changed during the request.
    /// </summary>
    private Task MoreAsync() => Run(async token =>
    {
        if (SelectedDocument is null) return;
        var id = SelectedDocument.Id;
        var next = Fragments.Count == 0 ? 0 : Fragments.Max(f => f.Index) + 1;
        var items = await _api.Fragments(id, next, token);
        if (SelectedDocument?.Id != id) return;
        foreach (var item in items) Fragments.Add(item);
        Status = items.Count == 0 ? "Конец документа." : "Загружены следующие фрагменты.";
    });
    private Task SearchAsync() => Run(async token =>
    {
        // An empty id array searches the whole library index.
        var results = await _api.Search(Query, Array.Empty<Guid>(), token);
        SearchResults.Clear();
        foreach (var item in results) SearchResults.Add(item);
        Status = results.Count == 0 ? "В доступном тексте источников ничего не найдено." : $"Найдено фрагментов: {results.Count}. Поиск выполнен по всему индексу библиотеки.";
    });
    /// <summary>
    /// Sends the edited title and the selected collection, keeping the document's current favourite
    /// flag.
    /// </summary>
    private Task SaveAsync() => Run(async token =>
    {
        if (SelectedDocument is null || SelectedCollection is null) return;
        await _api.Update(SelectedDocument.Id, new UpdateSourceRequest(DocumentTitle, SelectedCollection.Id, SelectedDocument.IsFavorite), token);
        await Reload(token);
        Status = "Название и коллекция сохранены.";
    });
    /// <summary>
    /// Toggles only the favourite flag; it sends the stored title, not the edited DocumentTitle.
    /// </summary>
    private Task FavoriteAsync() => Run(async token =>
    {
        var document = SelectedDocument;
        if (document is null) return;
        await _api.Update(document.Id, new UpdateSourceRequest(document.Title, document.CollectionId, !document.IsFavorite), token);
        await Reload(token);
    });
    private Task DeleteAsync() => Run(async token =>
    {
        var document = SelectedDocument;
        if (document is null) return;
        await _api.Delete(document.Id, token);
        // Clearing the selection before the reload stops Reload from trying to restore the deleted
        // id.
        SelectedDocument = null;
        await Reload(token);
        Status = "Источник, оригинал и поисковые фрагменты удалены.";
    });
    /// <summary>
    /// With no selection this returns an empty array without calling the server.
    /// </summary>
    public Task<byte[]> OriginalAsync(CancellationToken token)
    {
        var document = SelectedDocument;
        return document is null
            ? Task.FromResult(Array.Empty<byte>())
            : _api.Original(document.Id, token);
    }
    public Task<byte[]> OriginalAsync(Guid documentId, CancellationToken token)
    {
        return _api.Original(documentId, token);
    }
    public Task<AssistantTaskAccessDto> QueryAccessAsync(CancellationToken token) => _api.QueryAccess(token);
    /// <summary>
    /// Throws InvalidOperationException when nothing is selected; this runs outside Run, so the
    /// caller must handle it.
    /// </summary>
    public Task<SourceAnalysisQuote> AnalysisQuoteAsync(CancellationToken token)
    {
        var document = SelectedDocument ?? throw new InvalidOperationException("Выберите источник.");
        return _api.AnalysisQuote(document.Id, token);
    }
    // Полный обзор выполняется несколько минут. Отдельный тайм-аут защищает UI от подвисания,
    // а повтор после отмены использует тот же серверный идентификатор и не списывает баллы повторно.
    private static readonly TimeSpan AnalysisTimeout = TimeSpan.FromMinutes(25);

    /// <summary>
    /// Keeps the pending request while the quote's document and fingerprint match. A different
    /// document or fingerprint creates a new request with a fresh id in the "N" format (32 hex
    /// digits, no hyphens).
    /// </summary>
    public Task AnalyzeAsync(SourceAnalysisQuote quote) => Run(async token =>
    {
        if (_pendingAnalysis is null || _pendingAnalysis.DocumentId != quote.DocumentId || _pendingAnalysis.Fingerprint != quote.Fingerprint)
            _pendingAnalysis = new SourceAnalysisRequest(quote.DocumentId, quote.Fingerprint, quote.Points, Guid.NewGuid().ToString("N"));
        Status = "Анализируем все доступные части книги. Промежуточные результаты сохраняются на сервере.";
        var result = await _api.Analyze(_pendingAnalysis, token);
        if (!result.Success || result.Result is null)
        {
            Status = "Полный анализ не завершён: " + result.ErrorMessage + ". Повтор не создаёт второго списания.";
            return;
        }
        // A full analysis returns no cited fragments, so the previous answer's sources are
        // cleared.
        Answer = result.Result.Text;
        AnswerSources.Clear();
        Status = $"Полный анализ: обработано частей {result.Result.CoveredParts} из {result.Result.TotalParts}. Списано: {result.ChargedBallots} баллов.";
    }, AnalysisTimeout);
    /// <summary>
    /// Uses the chosen ids sorted, so the same set picked in any order matches the pending request;
    /// with none chosen it falls back to the selected document.
    /// </summary>
    public Task AskAsync() => Run(async token =>
    {
        var ids = SelectedSourceIds.Length == 0
            ? (SelectedDocument is null ? [] : new[] { SelectedDocument.Id })
            : SelectedSourceIds.Order().ToArray();
        if (ids.Length == 0 || string.IsNullOrWhiteSpace(Query))
        {
            Status = "Выберите источники и задайте вопрос.";
            return;
        }
        // The request is rebuilt only when the question text or the id sequence changes.
        if (_pendingQuestion is null || _pendingQuestion.Question != Query || !_pendingQuestion.DocumentIds.SequenceEqual(ids))
            _pendingQuestion = new SourceQueryRequest(Query, ids);
        var response = await _api.Ask(_pendingQuestion, token);
        if (!response.Success)
        {
            Status = "Ответ недоступен: " + response.ErrorMessage;
            return;
        }
        Answer = response.Answer;
        AnswerSources.Clear();
        foreach (var source in response.Sources) AnswerSources.Add(source);
        // Each question text is kept once.
        if (!Questions.Contains(Query)) Questions.Add(Query);
        // History is fetched again only after a successful answer.
        var history = await _api.Questions(token);
        QuestionHistory.Clear();
        foreach (var item in history) QuestionHistory.Add(item);
        Status = "Ответ основан на найденных фрагментах выбранных источников. Это не полный анализ книги.";
    });
    /// <summary>
    /// Cancels only the operation running inside Run; workspace searches and selection loads use
    /// their own token sources.
    /// </summary>
    public void CancelOperation()
    {
        // Процесс может закрыться до завершения команды; повторная отмена не должна мешать выходу.
        try { _running?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Sets the stored question and answer without calling the server; setting Query also refreshes
    /// command states.
    /// </summary>
    public void RestoreQuestion(SourceQuestionDto question)
    {
        Query = question.Question;
        Answer = question.Response.Answer;
        AnswerSources.Clear();
        foreach (var source in question.Response.Sources) AnswerSources.Add(source);
    }
    /// <summary>
    /// With sources, it appends a heading and one line per source; two sources give lines starting
    /// "[S1]" and "[S2]".
    /// </summary>
    public string ExportText()
    {
        if (AnswerSources.Count == 0) return Answer;
        return Answer + "\n\nИсточники\n" + string.Join("\n", AnswerSources.Select((source, index) => $"[S{index + 1}] {source.DocumentTitle} · {source.Section}"));
    }
    /// <summary>
    /// Setting SelectedDocument starts LoadSelectionAsync; the cancel and version bump right after
    /// make that load discard its result, so only the hit's fragment is shown. If the document is
    /// not in Documents, the selection becomes null but the fragment is still shown.
    /// </summary>
    public Task OpenHitAsync(SourceSearchHit hit)
    {
        SelectedDocument = Documents.FirstOrDefault(d => d.Id == hit.Fragment.DocumentId);
        _selectionLoad?.Cancel();
        _selectionVersion++;
        Fragments.Clear();
        Fragments.Add(hit.Fragment);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Only AsyncRelayCommand instances are notified; other ICommand types are skipped.
    /// </summary>
    private void RaiseCommandStates() { foreach (ICommand command in new ICommand[] { RefreshCommand, UploadCommand, CreateCollectionCommand, SearchCommand, MoreCommand, SaveCommand, DeleteCommand, FavoriteCommand, IndexCommand }) if (command is AsyncRelayCommand async) async.RaiseCanExecuteChanged(); }

    /// <summary>
    /// Cancels the workspace search and selection load, unsubscribes, then cancels _lifetime, which
    /// through linked tokens also stops any operation inside Run.
    /// </summary>
    public void Dispose()
    {
        _workspaceCancellation?.Cancel();
        _workspaceCancellation?.Dispose();
        _selectionLoad?.Cancel();
        _selectionLoad?.Dispose();
        if (_scientificNotifications is not null)
            _scientificNotifications.ScientificProcessingUpdated -= ScientificUpdated;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Uses a 25-minute timeout and maps the server's status string to a message; unknown statuses
    /// get the generic one.
    /// </summary>
    public Task IndexAsync() => Run(async token =>
    {
        if (SelectedDocument is null) return;
        Status = "Готовим смысловой поиск по выбранному источнику. Поиск по словам остаётся доступен.";
        var status = await _api.Index(SelectedDocument.Id, token);
        // For example, status "partial" with 40 of 100 chunks reports 40 of 100 and suggests
        // running the preparation again.
        Status = status.Status switch
        {
            "indexed" => $"Смысловой индекс сохранён: {status.IndexedChunks} из {status.TotalChunks} фрагментов. Новых: {status.NewlyIndexedChunks}.",
            "partial" => $"Подготовлено {status.IndexedChunks} из {status.TotalChunks} фрагментов. Повторите подготовку, чтобы продолжить. Поиск по словам доступен.",
            "no_text" => "В источнике нет извлечённого текста для смыслового поиска. Проверьте документ.",
            "disabled" or "unconfigured" => "Смысловой поиск на сервере не настроен. Поиск по словам остаётся доступен.",
            _ => "Смысловой поиск сейчас недоступен. Поиск по словам остаётся доступен."
        };
    }, TimeSpan.FromMinutes(25));
    /// <summary>
    /// These inputs do not refresh command states; they are read only when FindScientificAsync
    /// runs.
    /// </summary>
    public string ScientificQuery { get => _scientificQuery; set => SetProperty(ref _scientificQuery, value); }
    public string ScientificYearFrom { get => _scientificYearFrom; set => SetProperty(ref _scientificYearFrom, value); }
    public string ScientificYearTo { get => _scientificYearTo; set => SetProperty(ref _scientificYearTo, value); }
    public string ScientificType { get => _scientificType; set => SetProperty(ref _scientificType, value); }
    public bool ScientificOpenOnly { get => _scientificOpenOnly; set => SetProperty(ref _scientificOpenOnly, value); }
    /// <summary>
    /// Shared by the scientific search and the workspace catalog search, and set lazily by either.
    /// </summary>
    public Guid? ScientificWorkId { get; private set; }

    public Task FindScientificAsync(int page = 1) => Run(async token =>
    {
        ScientificWorkId ??= (await _api.ScientificWorkspaces(token)).FirstOrDefault();
        if (ScientificWorkId is null || ScientificWorkId == Guid.Empty)
            ScientificWorkId = await _api.CreateScientificWorkspace(token);
        var doi = ScientificQuery.Trim();
        if (doi.StartsWith("https://doi.org/", StringComparison.OrdinalIgnoreCase)) doi = doi[16..];
        var result = await _api.ScientificSearch(new ScientificSearchRequest
        {
            WorkId = ScientificWorkId,
            Query = ScientificQuery,
            Doi = doi.StartsWith("10.", StringComparison.Ordinal) ? doi : null,
            YearFrom = ParseYear(ScientificYearFrom),
            YearTo = ParseYear(ScientificYearTo),
            Type = ScientificType,
            OpenAccessOnly = ScientificOpenOnly,
            Page = page
        }, token);
        // Page and results change only after a successful reply.
        ScientificPage = page;
        ScientificResults.Clear();
        foreach (var item in result.Sources) ScientificResults.Add(item);
        await RefreshScientific(token);
        Status = $"Найдено публикаций: {result.Sources.Count}. Страница {page}. "
            + (result.FromCache ? "Из кэша. " : "")
            + (result.Warnings.Count > 0 ? "Часть провайдеров недоступна или остановлена финансовыми ограничениями. " : "")
            + "Метаданные и аннотация не означают чтение полной статьи.";
    });
    /// <summary>
    /// Empty or whitespace gives null; non-numeric text throws with the message Run shows verbatim;
    /// any int is accepted, such as "-5".
    /// </summary>
    internal static int? ParseYear(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!int.TryParse(value, out var year)) throw new InvalidDataException("Введите год числом.");
        return year;
    }

    public Task NewScientificWorkspaceAsync() => Run(async token =>
    {
        // Replaces the current workspace; selections, results and the page are reset to match.
        ScientificWorkId = await _api.CreateScientificWorkspace(token);
        ScientificSelections.Clear();
        ScientificResults.Clear();
        ScientificPage = 1;
        Status = "Создан новый набор источников для работы.";
    });
    public Task SelectScientificAsync(AcademicSource source) => Run(async token =>
    {
        // Without a workspace nothing is selected and no status changes.
        if (ScientificWorkId is not { } work) return;
        await _api.SelectScientific(work, source.SourceId, token);
        await RefreshScientific(token);
        Status = "Источник добавлен в набор работы. Обработка содержимого запускается отдельно.";
    });
    /// <summary>
    /// Selects the first eight non-retracted results in list order, one call at a time; a failure
    /// midway keeps the earlier selections and skips the refresh.
    /// </summary>
    public Task AutoSelectScientificAsync() => Run(async token =>
    {
        if (ScientificWorkId is not { } work) return;
        foreach (var item in ScientificResults.Where(x => !x.IsRetracted).Take(8))
            await _api.SelectScientific(work, item.SourceId, token);
        await RefreshScientific(token);
        Status = "Набор составлен из найденных публикаций. Проверьте выбор перед использованием.";
    });
    /// <summary>
    /// The event may arrive off the UI thread, so it is posted to the UI thread. There it is shown
    /// only if the view model is not disposed and the pair matches the one being polled.
    /// </summary>
    private void ScientificUpdated(object? sender, ScientificProcessingProgress progress)
        => UiThread.BeginInvoke(() => { if (!_lifetime.IsCancellationRequested && _activeScientific is { } active && progress.WorkId == active.WorkId && progress.SelectionId == active.SelectionId) ShowScientificProgress(progress); });
    /// <summary>
    /// Maps the stage name to text (unknown stages get a generic line) and adds the chunk count,
    /// plus a note for the two incomplete-index error codes.
    /// </summary>
    private void ShowScientificProgress(ScientificProcessingProgress progress)
    {
        var stage = progress.Stage switch
        {
            "Queued" => "Источник в очереди",
            "Starting" => "Начинаем обработку",
            "Fetching" => "Получаем доступный текст",
            "Extracting" => "Извлекаем текст и создаём фрагменты",
            "Indexing" => "Строим поисковый индекс",
            "Completed" => "Содержимое сохранено",
            "Cancelled" => "Обработка отменена",
            "Interrupted" => "Обработка прервана; автоматическая повторная загрузка отключена",
            "Failed" => "Не удалось завершить обработку",
            _ => "Обрабатываем источник"
        };
        Status = stage + $". Сохранено фрагментов: {progress.ChunkCount}."
            + (progress.ErrorCode is "scientific_index_incomplete" or "scientific_index_interrupted" ? " Текст доступен; локальный векторный индекс не завершён. Его можно построить отдельно." : "");
    }
    /// <summary>
    /// With verify set, this only checks bibliographic data. Otherwise it starts processing and
    /// polls once a second until Terminal, within Run's 5-minute timeout. On cancellation it asks
    /// the server to cancel, using its own 5-second token because the operation token is already
    /// cancelled.
    /// </summary>
    public Task ProcessScientificAsync(ScientificSelectionDto source, bool verify = false) => Run(async token =>
    {
        if (ScientificWorkId is not { } work) return;
        if (verify)
        {
            await _api.VerifyScientific(work, source.Id, token);
            await RefreshScientific(token);
            Status = "Библиографические сведения проверены в доступных реестрах.";
            return;
        }
        // Marks the pair so pushed notifications show while polling; finally clears it on every
        // exit.
        _activeScientific = (work, source.Id);
        try
        {
            var progress = await _api.StartScientificProcessing(work, source.Id, token);
            ShowScientificProgress(progress);
            while (!progress.Terminal)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                progress = await _api.ScientificProcessing(work, source.Id, token);
                ShowScientificProgress(progress);
            }
            await RefreshScientific(token);
        }
        catch (OperationCanceledException)
        {
            using var cancelTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // If the server cancel fails, the error is turned into status and swallowed; if it
            // succeeds, rethrowing lets Run report the cancellation.
            try { await _api.CancelScientificProcessing(work, source.Id, cancelTimeout.Token); }
            catch (Exception)
            {
                if (!_lifetime.IsCancellationRequested)
                    Status = "Не удалось подтвердить отмену на сервере. Проверьте статус источника после подключения.";
                return;
            }
            throw;
        }
        finally
        {
            _activeScientific = null;
        }
    }, TimeSpan.FromMinutes(5));
    /// <summary>
    /// Uses the selection's own WorkId rather than ScientificWorkId.
    /// </summary>
    public Task RefreshScientificProcessingAsync(ScientificSelectionDto source) => Run(async token =>
    {
        var progress = await _api.ScientificProcessing(source.WorkId, source.Id, token);
        ShowScientificProgress(progress);
        await RefreshScientific(token);
    });
    public Task DeleteScientificAsync(ScientificSelectionDto source) => Run(async token =>
    {
        if (ScientificWorkId is not { } work) return;
        await _api.DeleteScientific(work, source.Id, token);
        await RefreshScientific(token);
    });
    /// <summary>
    /// Does nothing without a workspace; otherwise replaces the selections with the server's list.
    /// </summary>
    private async Task RefreshScientific(CancellationToken token)
    {
        if (ScientificWorkId is not { } work) return;
        var sources = await _api.ScientificSources(work, token);
        ScientificSelections.Clear();
        foreach (var item in sources) ScientificSelections.Add(item);
    }

    private bool _searching;
    public bool IsSearching { get => _searching; private set => SetProperty(ref _searching, value); }
    private string _searchError = "";
    public string SearchError { get => _searchError; private set => SetProperty(ref _searchError, value); }
    /// <summary>
    /// Computed on read; UpdateBooks and FilterWorkspace raise its change notification.
    /// </summary>
    public string WorkspaceSummary => $"{VisibleDocuments.Count} файлов · {WorkspaceBooks.Count} внешних источников";
    private string _workspaceQuery = "";
    /// <summary>
    /// Each distinct value starts a new search, stored in WorkspaceSearchTask so callers can await
    /// it; setting the same value starts nothing.
    /// </summary>
    public string WorkspaceQuery
    {
        get => _workspaceQuery;
        set
        {
            if (!SetProperty(ref _workspaceQuery, value)) return;
            WorkspaceSearchTask = SearchWorkspace(value);
        }
    }
    public Task WorkspaceSearchTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// A document is visible when it passes the collection filter, the category (PDF by content
    /// type, DOCX by extension, TXT by a text/ content type; books or articles show no files) and
    /// the title filter. It must also match the workspace query by title, a content hit or a
    /// matching linked selection; after a failed local search the query is ignored.
    /// </summary>
    private void FilterWorkspace()
    {
        var id = SelectedDocument?.Id;
        var files = Documents.Where(d =>
            (!CollectionFilter.HasValue || d.CollectionId == CollectionFilter)
            && (FileCategory == "Все"
                || FileCategory == "PDF" && d.ContentType == "application/pdf"
                || FileCategory == "DOCX" && (d.FileName?.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ?? false)
                || FileCategory == "TXT" && (d.ContentType?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ?? false))
            && (string.IsNullOrWhiteSpace(DocumentFilter) || d.Title.Contains(DocumentFilter, StringComparison.CurrentCultureIgnoreCase))
            && (_localSearchFailed || string.IsNullOrWhiteSpace(WorkspaceQuery) || d.Title.Contains(WorkspaceQuery, StringComparison.CurrentCultureIgnoreCase)
                || _contentMatches.Contains(d.Id) || ScientificSelections.Any(x => x.DocumentId == d.Id && MatchesSource(x.Source, WorkspaceQuery))))
            .ToArray();
        var wanted = files.Select(d => d.Id).ToHashSet();
        for (var i = VisibleDocuments.Count - 1; i >= 0; i--) if (!wanted.Contains(VisibleDocuments[i].Id)) VisibleDocuments.RemoveAt(i);
        for (var i = 0; i < files.Length; i++)
        {
            // Items before i are already in place, so the check tries position i first and then
            // scans forward.
            var existing = i < VisibleDocuments.Count && VisibleDocuments[i].Id == files[i].Id ? i : -1;
            for (var j = i + 1; existing < 0 && j < VisibleDocuments.Count; j++) if (VisibleDocuments[j].Id == files[i].Id) existing = j;
            if (existing < 0) VisibleDocuments.Insert(i, files[i]);
            else
            {
                if (existing != i) VisibleDocuments.Move(existing, i);
                if (VisibleDocuments[i] != files[i]) VisibleDocuments[i] = files[i];
            }
        }
        // If the selected document is filtered out, the selection becomes null, which clears
        // Fragments through LoadSelectionAsync.
        if (id is { } selected) SelectedDocument = files.FirstOrDefault(d => d.Id == selected);
        SyncWorkspaceResults();
        OnPropertyChanged(nameof(WorkspaceSummary));
    }
    private string _fileCategory = "Все";
    /// <summary>
    /// A category change refilters and restarts the workspace search, since the catalog providers
    /// and type filter depend on the category.
    /// </summary>
    public string FileCategory { get => _fileCategory; set { if (SetProperty(ref _fileCategory, value)) { Filter(); WorkspaceSearchTask = SearchWorkspace(WorkspaceQuery); } } }
    private Guid? _collectionFilter;
    /// <summary>
    /// The collection filter only refilters locally.
    /// </summary>
    public Guid? CollectionFilter { get => _collectionFilter; set { if (SetProperty(ref _collectionFilter, value)) Filter(); } }
    public Task RetryWorkspaceSearchAsync() => WorkspaceSearchTask = SearchWorkspace(WorkspaceQuery);
    /// <summary>
    /// Ids of documents that had fragments in the last local search; FilterWorkspace treats them as
    /// matches.
    /// </summary>
    private HashSet<Guid> _contentMatches = [];
    private CancellationTokenSource? _workspaceCancellation;
    /// <summary>
    /// Bumped once per workspace search; SearchWorkspace and SearchWorkspaceBooks compare it to
    /// drop stale work.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Missing collection, title or text sets a status and makes no call. The title is trimmed, and
    /// the text is sent as given.
    /// </summary>
    public Task CreateTextSourceAsync(string title, string text) => Run(async token =>
    {
        var collection = SelectedCollection;
        if (collection == null || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(text)) { Status = "Укажите коллекцию, название и текст заметки."; return; }
        Status = "Сохраняем текстовый источник…";
        var document = await _api.UploadText(collection.Id, title.Trim(), text, token);
        WorkspaceQuery = "";
        FileCategory = "Все";
        CollectionFilter = collection.Id;
        await Reload(token);
        SelectedDocument = Documents.FirstOrDefault(d => d.Id == document.Id);
        Status = "Заметка сохранена как текстовый источник на сервере.";
    });
    /// <summary>
    /// Cancels the previous search, takes a new version and clears the error. Empty or whitespace
    /// input resets content matches, hits and catalog books. Otherwise it waits 400 ms so a newer
    /// keystroke can cancel, then allows 20 seconds for both searches. The catalog search starts
    /// before the local one and is awaited after it, so both run at once.
    /// </summary>
    private async Task SearchWorkspace(string query)
    {
        _workspaceCancellation?.Cancel();
        _workspaceCancellation?.Dispose();
        var searchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _workspaceCancellation = searchCancellation;
        var version = ++_searchVersion;
        SearchError = "";
        IsSearching = !string.IsNullOrWhiteSpace(query);
        if (!IsSearching)
        {
            _contentMatches.Clear();
            SearchResults.Clear();
            WorkspaceBooks.Clear();
            CloseWorkspaceBook();
            Filter();
            return;
        }
        // Matches are kept when the same query repeats, for example after a category change, so
        // files do not drop out before the new reply.
        if (_lastLocalQuery != query)
        {
            _contentMatches.Clear();
            _lastLocalQuery = query;
        }
        // Resets the failure flag, and Filter narrows by titles and kept matches straight away.
        _localSearchFailed = false;
        Filter();
        try
        {
            await Task.Delay(400, searchCancellation.Token);
            // The timeout is set after the delay so it counts from the real start of the search.
            searchCancellation.CancelAfter(TimeSpan.FromSeconds(20));
            Filter();
            var externalTask = SearchWorkspaceBooks(query, version, searchCancellation.Token);
            try
            {
                var local = await _api.Search(query.Trim(), Array.Empty<Guid>(), searchCancellation.Token);
                // A stale or cancelled local reply changes nothing.
                if (version != _searchVersion || searchCancellation.IsCancellationRequested) return;
                _contentMatches = local.Select(h => h.Fragment.DocumentId).ToHashSet();
                SearchResults.Clear();
                foreach (var item in local) SearchResults.Add(item);
                Filter();
            }
            catch (OperationCanceledException) when (searchCancellation.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                if (version == _searchVersion)
                {
                    // Marks the local search as failed, which stops query narrowing, so files
                    // under the other filters stay visible.
                    _localSearchFailed = true;
                    Filter();
                    SearchError = "Личная библиотека недоступна. Показаны ранее загруженные файлы.";
                }
            }
            // Errors from the catalog search surface here and reach the outer handlers.
            await externalTask;
        }
        catch (OperationCanceledException)
        {
            // A cancel caused by a newer search changes the version, so only a timeout of the
            // current search shows this message.
            if (version == _searchVersion && !_lifetime.IsCancellationRequested)
                SearchError = "Поиск превысил время ожидания. Предыдущие результаты сохранены.";
        }
        catch (Exception)
        {
            if (version == _searchVersion && !_lifetime.IsCancellationRequested)
                SearchError = "Поиск сейчас недоступен. Предыдущие результаты сохранены. Попробуйте ещё раз.";
        }
        finally
        {
            // Only the current search clears IsSearching; a superseded search leaves the flag to
            // its successor.
            if (version == _searchVersion) IsSearching = false;
        }
    }

}

/*
 * Loads generation history from the read repository and wraps each entry in a list item that
 * carries tags from a tag store on this device. The items are shown through a view whose filter
 * combines a tag filter with a text search. Tags added to or removed from the selected entry are
 * saved at once, and the list of known tags is rebuilt. An entry can be exported as DOCX, PDF or
 * Markdown through a save dialog, or deleted through the write repository, which also clears its
 * tags. A revision counter ensures that only the latest of overlapping loads applies its results.
 */
using System.Collections.ObjectModel;
using System.IO;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Core.Utilities;
using ZENVEVAN.Infrastructure.Services;
using ZenveVan.Desktop.Helpers;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace ZenveVan.Desktop.ViewModels;

public class HistoryViewModel : ViewModelBase
{
    private readonly IHistoryReadRepository _readRepository;
    private readonly IHistoryWriteRepository _writeRepository;
    private readonly IHistoryExportService _historyExport;
    private readonly IHistoryTagsStore _tagsStore;
    private readonly IDialogService _dialogService;
    private readonly IUserNotificationService _notificationService;
    private readonly ILogger<HistoryViewModel> _logger;
    /// <summary>
    /// Normalized once in the constructor; it feeds RetentionHint and is passed to each list item
    /// built from an entry.
    /// </summary>
    private readonly int _retentionDays;
    /// <summary>
    /// FilterEntry reads SearchQuery, ActiveTagFilter and item tags, so every change to any of
    /// these is followed by Refresh on this view.
    /// </summary>
    private readonly FilteredCollection _filteredView;
    private bool _isLoading;
    private string? _statusMessage;
    private string _searchQuery = string.Empty;
    private string _newTagText = string.Empty;
    private string? _activeTagFilter;
    private GenerationHistoryListItem? _selectedEntry;
    /// <summary>
    /// Each load increments this and keeps its own number. Example: load 1 and load 2 overlap and
    /// load 1 finishes last; 1 != 2, so load 1 drops its results, and only load 2 clears IsLoading.
    /// </summary>
    private int _historyLoadRevision;

    public ObservableCollection<GenerationHistoryListItem> HistoryEntries { get; } = new();

    public ObservableCollection<string> AvailableTags { get; } = new();

    public FilteredCollection FilteredEntries => _filteredView;

    public ICommand DeleteEntryCommand { get; }

    public ICommand RefreshHistoryCommand { get; }

    public ICommand DownloadDocxCommand { get; }

    public ICommand DownloadPdfCommand { get; }

    public ICommand DownloadMarkdownCommand { get; }

    public ICommand AddTagCommand { get; }

    public ICommand RemoveTagCommand { get; }

    public ICommand SetTagFilterCommand { get; }

    public ICommand ClearTagFilterCommand { get; }

    public string RetentionHint =>
        $"Генерации хранятся {_retentionDays} дн. на сервере. Метки сохраняются на этом устройстве.";

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // The refresh command's CanExecute reads IsLoading, so it is re-queried here to
            // disable refresh while a load runs.
            if (Set(ref _isLoading, value))
            {
                (RefreshHistoryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => Set(ref _statusMessage, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (Set(ref _searchQuery, value))
            {
                _filteredView.Refresh();
            }
        }
    }

    public string? ActiveTagFilter
    {
        get => _activeTagFilter;
        set
        {
            if (Set(ref _activeTagFilter, value))
            {
                OnPropertyChanged(nameof(ActiveTagFilterLabel));
                _filteredView.Refresh();
            }
        }
    }

    public string ActiveTagFilterLabel =>
        string.IsNullOrWhiteSpace(ActiveTagFilter) ? "Все метки" : $"Метка: #{ActiveTagFilter}";

    public string NewTagText
    {
        get => _newTagText;
        set
        {
            // CanAddTag reads NewTagText, so the add command is re-queried whenever the text
            // changes.
            if (Set(ref _newTagText, value))
            {
                (AddTagCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
            }
        }
    }

    public GenerationHistoryListItem? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // Any selection change, including the one LoadHistoryAsync makes after a reload,
            // re-checks CanAddTag and may show the entry's warning.
            if (Set(ref _selectedEntry, value))
            {
                (AddTagCommand as RelayCommand<object>)?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(SelectedEntry));
                if (value != null)
                {
                    // A warning stored on the entry takes priority. If it is empty, one is derived
                    // from the request details, and nothing is shown when both are empty.
                    var warning = string.IsNullOrEmpty(value.Entry.WarningMessage)
                        ? GenerationVolumeNotice.FromDetails(value.Entry.RequestDetails)
                        : value.Entry.WarningMessage;
                    if (!string.IsNullOrEmpty(warning))
                    {
                        _notificationService.ShowWarning(warning);
                    }
                }
            }
        }
    }

    public HistoryViewModel(
        IHistoryReadRepository readRepository,
        IHistoryWriteRepository writeRepository,
        IHistoryExportService historyExport,
        IHistoryTagsStore tagsStore,
        IDialogService dialogService,
        IUserNotificationService notificationService,
        GenerationHistoryOptions historyOptions,
        ILogger<HistoryViewModel> logger)
    {
        _readRepository = readRepository;
        _writeRepository = writeRepository;
        _historyExport = historyExport;
        _tagsStore = tagsStore;
        _dialogService = dialogService;
        _notificationService = notificationService;
        _logger = logger;
        _retentionDays = GenerationHistoryRetention.NormalizeDays(historyOptions.RetentionDays);
        _filteredView = new FilteredCollection(HistoryEntries);
        _filteredView.Filter = FilterEntry;

        // Refresh is disabled while IsLoading is true.
        RefreshHistoryCommand = new AsyncRelayCommand(
            () => LoadHistoryAsync(),
            () => !IsLoading);

        // Delete has no CanExecute check, and a null item is ignored inside DeleteEntryAsync.
        DeleteEntryCommand = new AsyncRelayCommand<GenerationHistoryListItem?>(
            item => DeleteEntryAsync(item));

        // All three download commands are enabled only for items whose CanDownload is true.
        // DownloadAsync checks this again before it exports.
        DownloadDocxCommand = new AsyncRelayCommand<GenerationHistoryListItem?>(
            item => DownloadAsync(item, ExportFormat.Docx),
            CanDownloadItem);

        DownloadPdfCommand = new AsyncRelayCommand<GenerationHistoryListItem?>(
            item => DownloadAsync(item, ExportFormat.Pdf),
            CanDownloadItem);

        DownloadMarkdownCommand = new AsyncRelayCommand<GenerationHistoryListItem?>(
            item => DownloadAsync(item, ExportFormat.Markdown),
            CanDownloadItem);

        AddTagCommand = new RelayCommand<object>(
            _ => AddTagToSelected(),
            _ => CanAddTag());

        RemoveTagCommand = new RelayCommand<object>(RemoveTag);
        // A parameter that isn't a string sets the filter to null, the same as clearing it.
        SetTagFilterCommand = new RelayCommand<object>(param => ActiveTagFilter = param as string);
        ClearTagFilterCommand = new RelayCommand<object>(_ => ActiveTagFilter = null);
    }

    public async Task LoadHistoryAsync()
    {
        var revision = ++_historyLoadRevision;
        IsLoading = true;
        StatusMessage = null;

        try
        {
            var loaded = await _readRepository.GetAllAsync();
            // A newer load has started, so this result is discarded without touching the list.
            if (revision != _historyLoadRevision)
            {
                return;
            }

            // The selection is restored by id after the reload. If that entry is gone, or nothing
            // was selected, the first entry is taken; with no entries the selection is null.
            var selectedId = SelectedEntry?.Entry.Id;
            // Newest entries come first. Each item gets a fresh list copied from the tags stored
            // for its entry id.
            var items = loaded
                .OrderByDescending(e => e.Timestamp)
                .Select(entry =>
                {
                    var item = GenerationHistoryListItem.FromEntry(entry, _retentionDays);
                    item.Tags = _tagsStore.GetTags(entry.Id).ToList();
                    return item;
                })
                .ToArray();

            // The list is only cleared after a successful fetch, so a failed load leaves the
            // previous items on screen.
            using (_filteredView.DeferRefresh())
            {
                HistoryEntries.Clear();
                foreach (var item in items)
                {
                    HistoryEntries.Add(item);
                }
            }

            SelectedEntry = HistoryEntries.FirstOrDefault(i => i.Entry.Id == selectedId)
                            ?? HistoryEntries.FirstOrDefault();

            RebuildAvailableTags();

            // Example: 5 entries load but the tag filter matches none of them, so the not-found
            // message is shown instead of the empty-history one.
            if (loaded.Count == 0)
            {
                StatusMessage = "История пуста. Записи появятся после успешной генерации работ.";
            }
            else if (!_filteredView.Any())
            {
                StatusMessage = "Ничего не найдено по текущему фильтру.";
            }
            else
            {
                StatusMessage = null;
            }
        }
        catch (Exception ex)
        {
            // A failed load that has already been superseded reports nothing.
            if (revision != _historyLoadRevision)
            {
                return;
            }

            _logger.LogError(ex, "Не удалось загрузить историю генераций");
            StatusMessage = GetUserMessage(ex);
            // The earlier items are still present, so the message says that older data is shown
            // and how to retry.
            if (HistoryEntries.Count > 0)
            {
                StatusMessage += " Показаны ранее загруженные работы. Нажмите «Обновить историю», чтобы повторить загрузку.";
            }

            _notificationService.ShowError(StatusMessage);
        }
        finally
        {
            // Only the current load clears IsLoading and refreshes the filter; a stale load leaves
            // both to the newer one.
            if (revision == _historyLoadRevision)
            {
                IsLoading = false;
                _filteredView.Refresh();
            }
        }
    }

    /// <summary>
    /// The tag filter needs an exact match ignoring case, while the search is a substring match
    /// ignoring case. Example: tag filter "exam" and query " hist " keep an item only if it has a
    /// tag equal to "Exam" in any case and "hist" appears in its theme, work type, student name,
    /// discipline or any tag.
    /// </summary>
    private bool FilterEntry(object? obj)
    {
        if (obj is not GenerationHistoryListItem item)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(ActiveTagFilter) &&
            !item.Tags.Any(t => t.Equals(ActiveTagFilter, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            return true;
        }

        var q = SearchQuery.Trim();
        return item.Entry.Theme.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.WorkType.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Entry.Discipline.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Known tags come from the tag store, not from the loaded entries, so the tag list can include
    /// tags from entries that aren't shown.
    /// </summary>
    private void RebuildAvailableTags()
    {
        AvailableTags.Clear();
        foreach (var tag in _tagsStore.GetAllKnownTags())
        {
            AvailableTags.Add(tag);
        }
    }

    private bool CanAddTag()
    {
        return SelectedEntry != null && !string.IsNullOrWhiteSpace(NewTagText);
    }

    private void AddTagToSelected()
    {
        if (SelectedEntry == null)
        {
            return;
        }

        // "  #Draft " becomes "Draft". Input of only "#" becomes empty and is ignored.
        var tag = NewTagText.Trim().TrimStart('#');
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        // Duplicates are checked ignoring case, so "draft" is rejected when "Draft" is already
        // present.
        if (SelectedEntry.Tags.Any(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase)))
        {
            _notificationService.ShowWarning("Такая метка уже есть у этой записи.");
            return;
        }

        SelectedEntry.Tags.Add(tag);
        // The whole tag list is saved first. Clearing NewTagText then re-queries the add command,
        // and the SelectedEntry notification makes bindings re-read its tags. The filter is
        // refreshed because tags take part in filtering.
        PersistTags(SelectedEntry);
        NewTagText = string.Empty;
        OnPropertyChanged(nameof(SelectedEntry));
        RebuildAvailableTags();
        _filteredView.Refresh();
    }

    private void RemoveTag(object parameter)
    {
        if (parameter is not string tag || SelectedEntry == null)
        {
            return;
        }

        // Removes every tag that matches ignoring case, then saves and refreshes the same way as
        // adding a tag.
        SelectedEntry.Tags.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
        PersistTags(SelectedEntry);
        OnPropertyChanged(nameof(SelectedEntry));
        RebuildAvailableTags();
        _filteredView.Refresh();
    }

    private void PersistTags(GenerationHistoryListItem item)
    {
        // Stores the item's entire current tag list under its entry id.
        _tagsStore.SetTags(item.Entry.Id, item.Tags);
    }

    private static bool CanDownloadItem(GenerationHistoryListItem? item) => item?.CanDownload == true;

    private async Task DownloadAsync(GenerationHistoryListItem? item, ExportFormat format)
    {
        if (item == null || !item.CanDownload)
        {
            _notificationService.ShowWarning("Срок хранения истёк или текст генерации недоступен.");
            return;
        }

        var entry = item.Entry;
        // Any format other than Pdf or Markdown falls back to DOCX.
        var ext = format switch
        {
            ExportFormat.Pdf => "pdf",
            ExportFormat.Markdown => "md",
            _ => "docx"
        };
        var filter = format switch
        {
            ExportFormat.Pdf => "PDF (*.pdf)|*.pdf",
            ExportFormat.Markdown => "Markdown (*.md)|*.md",
            _ => "Документ Word (*.docx)|*.docx"
        };

        // The theme is split on characters not allowed in file names, empty pieces are dropped,
        // the rest is joined with "_", and the result is cut to 40 characters. On Windows "A/B: C"
        // becomes "A_B_ C". The file name adds a prefix and the entry date as yyyyMMdd.
        var sanitizedTheme = string.Join("_",
            entry.Theme.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (sanitizedTheme.Length > 40)
        {
            sanitizedTheme = sanitizedTheme.Substring(0, 40);
        }

        var suggestedName = $"ZenveVan_{sanitizedTheme}_{entry.Timestamp:yyyyMMdd}.{ext}";
        var filePath = await _dialogService.SaveFileDialogAsync(filter, suggestedName);
        // A cancelled dialog ends the download without any message.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            // A new status object is made for each download, and the export runs through its
            // SaveAsync. Any exception shows a general save-failure message, not the exception
            // text.
            FileStatus = new FileGenerationStatus("Работа из истории " + ext.ToUpperInvariant(), "Формирование файла…");
            await FileStatus.SaveAsync(filePath, () => _historyExport.ExportAsync(entry, filePath, format));
            _notificationService.ShowInfo("Файл сохранён.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось скачать запись истории {Id}", entry.Id);
            _notificationService.ShowError(UserFacingErrorMapper.MapIoFailure("Не удалось сохранить файл"));
        }
    }

    /// <summary>
    /// Null until the first download; each download then replaces it.
    /// </summary>
    public FileGenerationStatus? FileStatus { get; private set; }

    private async Task DeleteEntryAsync(GenerationHistoryListItem? item)
    {
        if (item == null)
        {
            return;
        }

        try
        {
            // The entry is removed on the server first. Its local tags and list item go only after
            // that succeeds, so a failed delete leaves everything in place.
            await _writeRepository.DeleteAsync(item.Entry.Id);
            _tagsStore.SetTags(item.Entry.Id, Array.Empty<string>());
            HistoryEntries.Remove(item);
            if (SelectedEntry == item)
            {
                SelectedEntry = null;
            }

            RebuildAvailableTags();
            _filteredView.Refresh();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось удалить запись истории {Id}", item.Entry.Id);
            _notificationService.ShowError(GetUserMessage(ex));
        }
    }

    /// <summary>
    /// Maps the exception to a user message using the history-of-generations context label.
    /// </summary>
    private static string GetUserMessage(Exception ex)
        => ZENVEVAN.Core.Errors.UserFacingErrorMapper.ToUserMessage(ex, "история генераций");
}

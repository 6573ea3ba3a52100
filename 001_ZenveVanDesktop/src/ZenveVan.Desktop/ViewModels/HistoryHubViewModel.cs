/*
 * Puts the works history and the assistant history behind a tab switcher and passes one search
 * string to both. Selecting a tab raises the three tab flags and starts a load without waiting for
 * it. Works or assistant history loads only while its list is empty, and the Search tab reloads
 * both every time. InitializeAsync loads both lists in order, works history first.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.ViewModels.Assistant;

namespace ZenveVan.Desktop.ViewModels;

public sealed class HistoryHubViewModel : ViewModelBase
{
    private HistoryHubTab _selectedTab;
    private string _searchQuery = string.Empty;

    public HistoryHubViewModel(
        HistoryViewModel worksHistory,
        AssistantHistoryViewModel assistantHistory)
    {
        WorksHistory = worksHistory;
        AssistantHistory = assistantHistory;
        SelectTabCommand = new RelayCommand<object?>(SelectTab);
    }

    public HistoryViewModel WorksHistory { get; }

    public AssistantHistoryViewModel AssistantHistory { get; }

    public HistoryHubTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsWorksTab));
                OnPropertyChanged(nameof(IsAssistantTab));
                OnPropertyChanged(nameof(IsSearchTab));
                // The returned task is discarded, so the setter returns before the load finishes
                // and exceptions from the load aren't observed here.
                _ = OnTabActivatedAsync();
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
                // Both child view models get the same query, so each list's own filter follows the
                // hub's single search box.
                WorksHistory.SearchQuery = value;
                AssistantHistory.SearchQuery = value;
            }
        }
    }

    public bool IsWorksTab => SelectedTab == HistoryHubTab.Works;

    public bool IsAssistantTab => SelectedTab == HistoryHubTab.Assistant;

    public bool IsSearchTab => SelectedTab == HistoryHubTab.Search;

    public ICommand SelectTabCommand { get; }

    public async Task InitializeAsync()
    {
        await WorksHistory.LoadHistoryAsync().ConfigureAwait(true);
        await AssistantHistory.LoadAsync().ConfigureAwait(true);
    }

    private async Task OnTabActivatedAsync()
    {
        // The list is loaded once: picking Works or Assistant again after its list has entries
        // does not reload it.
        if (SelectedTab == HistoryHubTab.Works && WorksHistory.HistoryEntries.Count == 0)
        {
            await WorksHistory.LoadHistoryAsync().ConfigureAwait(true);
        }
        else if (SelectedTab == HistoryHubTab.Assistant && AssistantHistory.Sessions.Count == 0)
        {
            await AssistantHistory.LoadAsync().ConfigureAwait(true);
        }
        else if (SelectedTab == HistoryHubTab.Search)
        {
            await WorksHistory.LoadHistoryAsync().ConfigureAwait(true);
            await AssistantHistory.LoadAsync().ConfigureAwait(true);
        }
    }

    private void SelectTab(object? parameter)
    {
        // Takes either the enum value itself or its name as a string matched ignoring case, so
        // "assistant" selects Assistant; any other parameter leaves the tab unchanged.
        if (parameter is HistoryHubTab tab)
        {
            SelectedTab = tab;
        }
        else if (parameter is string text && Enum.TryParse(text, ignoreCase: true, out HistoryHubTab parsed))
        {
            SelectedTab = parsed;
        }
    }
}

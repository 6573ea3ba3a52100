/*
 * Tabs of the history hub: works, assistant and search.
 */
namespace ZenveVan.Desktop.ViewModels;

public enum HistoryHubTab { Works, Assistant, Search }

/*
 * Lets the user pick up to ten library documents and an optional scientific workspace, and writes
 * their ids into a shared GenerationViewModel. Both lists are fetched from SourceLibraryClient,
 * either on first load or when a button is pressed. Selection changes flow from the controls into
 * the model, and the model's PropertyChanged events flow back into the controls. A _syncing flag
 * keeps that echo from writing back to the model. Dispose unsubscribes from the model and cancels
 * pending loads so they stop touching the UI.
 */
using ZenveVan.Desktop.ViewModels;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Infrastructure.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenveVan.WinUI.Views;

/// <summary>Компактный выбор материалов вместо ручного ввода нескольких GUID.</summary>
public sealed class GenerationSourcePicker : UserControl, IDisposable
{
    private readonly GenerationViewModel _model;
    private readonly ListView _documents;
    private readonly TextBlock _status;
    private readonly Button _refresh;
    private readonly ComboBox _science;
    private readonly Button _scienceRefresh;
    private readonly Button _clear;
    private readonly System.ComponentModel.PropertyChangedEventHandler _changed;
    /// <summary>
    /// Cancelled in Dispose. Each load checks it after awaiting, so a disposed control gets no
    /// status text or button changes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True while this code sets selections itself, so the SelectionChanged handlers do not write
    /// those changes back to the model.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Guid.Empty marks the "no set" entry. Labels are numbered by list position, not derived from
    /// the id.
    /// </summary>
    private sealed record ScientificWorkChoice(Guid Id, string Label);

    public GenerationSourcePicker(GenerationViewModel model, SourceLibraryClient api)
    {
        _model = model;
        _documents = new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 280, DisplayMemberPath = nameof(SourceDocumentDto.Title) };
        _status = ZalsaliaDesign.Text("Можно создать работу без личных источников. Для выбора загрузите список библиотеки.");
        _refresh = new Button { Content = "Выбрать источники из библиотеки" };
        _science = new ComboBox { PlaceholderText = "Без научного набора", DisplayMemberPath = nameof(ScientificWorkChoice.Label), HorizontalAlignment = HorizontalAlignment.Stretch };
        _scienceRefresh = new Button { Content = "Выбрать научный набор" };
        _clear = new Button { Content = "Очистить выбор" };
        foreach (var button in new[] { _refresh, _clear, _scienceRefresh })
            ZalsaliaDesign.Surface(button, _ =>
            {
                button.Background = ZalsaliaDesign.Token(button, "ZalsaliaElevatedBrush");
                button.Foreground = ZalsaliaDesign.Token(button, "ZalsaliaTextBrush");
                button.BorderBrush = ZalsaliaDesign.Token(button, "ZalsaliaBorderBrush");
            });
        _documents.SelectionChanged += (_, _) =>
        {
            // Selection edits are ignored while the model is generating or reviewing.
            if (_syncing || _model.IsGenerating || _model.ReviewBusy) return;
            // Past ten, it drops the last entry in SelectedItems and returns without writing ids
            // for this change.
            if (_documents.SelectedItems.Count > 10) { _documents.SelectedItems.RemoveAt(_documents.SelectedItems.Count - 1); _status.Text = "Можно выбрать не более 10 источников для одной работы."; return; }
            // Ids follow SelectedItems order. OfType skips anything that is not a
            // SourceDocumentDto.
            _model.SourceDocumentIds = [.. _documents.SelectedItems.OfType<SourceDocumentDto>().Select(d => d.Id)];
            _status.Text = $"Выбрано источников: {_model.SourceDocumentIds.Length}. Материалы подбираются для каждого раздела; стоимость контекста входит в серверную оценку.";
        };
        _clear.Click += (_, _) => _documents.SelectedItems.Clear();
        async Task Documents()
        {
            // Because the button stays disabled during a load, the IsEnabled check keeps a second
            // concurrent load out.
            if (_model.IsGenerating || _model.ReviewBusy || !_refresh.IsEnabled) return;
            _refresh.IsEnabled = false;
            // Previous picks are restored under _syncing, so restoring them does not rewrite the
            // model. Example: the model holds A and C and the library returns A, B, C, so A and C
            // are selected.
            try { var docs = await api.Documents(_lifetime.Token); if (_lifetime.IsCancellationRequested) return; _syncing = true; try { _documents.ItemsSource = docs; foreach (var d in docs.Where(d => _model.SourceDocumentIds.Contains(d.Id))) _documents.SelectedItems.Add(d); } finally { _syncing = false; } _status.Text = docs.Count == 0 ? "Библиотека пуста. Добавьте книги во вкладке «Источники»." : "Выберите до 10 документов. Неполностью распознанные файлы требуют проверки во вкладке «Источники»."; }
            catch (Exception) { if (!_lifetime.IsCancellationRequested) _status.Text = "Не удалось загрузить библиотеку. Проверьте подключение и наличие локального обновления сервера."; }
            finally { if (!_lifetime.IsCancellationRequested) _refresh.IsEnabled = true; }
        }
        _refresh.Click += async (_, _) => await Documents();
        // Loads only while ItemsSource is still null, so later Loaded events do not reload the
        // list.
        Loaded += async (_, _) => { if (_documents.ItemsSource is null) await Documents(); };
        // The placeholder entry, or no selection, maps to null in the model.
        _science.SelectionChanged += (_, _) => { if (!_syncing && !_model.IsGenerating && !_model.ReviewBusy) _model.ScientificWorkspaceId = _science.SelectedItem is ScientificWorkChoice p && p.Id != Guid.Empty ? p.Id : null; };
        _scienceRefresh.Click += async (_, _) =>
        {
            if (_model.IsGenerating) return;
            _scienceRefresh.IsEnabled = false;
            // Option 0 is the placeholder, followed by workspaces labelled 1..n; two ids give
            // three options. The selected option matches the model id, or the placeholder when the
            // model id is null.
            try { var ids = await api.ScientificWorkspaces(_lifetime.Token); if (_lifetime.IsCancellationRequested) return; _syncing = true; try { var options = new ScientificWorkChoice[] { new(Guid.Empty, "Без научного набора") }.Concat(ids.Select((id, i) => new ScientificWorkChoice(id, $"Набор научных источников {i + 1}"))).ToArray(); _science.ItemsSource = options; _science.SelectedItem = options.FirstOrDefault(p => p.Id == (_model.ScientificWorkspaceId ?? Guid.Empty)); } finally { _syncing = false; } }
            catch (Exception) { if (!_lifetime.IsCancellationRequested) _status.Text = "Научные наборы недоступны. Можно продолжить с личными источниками."; }
            finally { if (!_lifetime.IsCancellationRequested) _scienceRefresh.IsEnabled = true; }
        };
        _changed = (_, args) =>
        {
            if (args.PropertyName == nameof(GenerationViewModel.SourceDocumentIds)) { _syncing = true; try { _documents.SelectedItems.Clear(); if (_documents.ItemsSource is IEnumerable<SourceDocumentDto> docs) foreach (var d in docs.Where(d => _model.SourceDocumentIds.Contains(d.Id))) _documents.SelectedItems.Add(d); _status.Text = $"Выбрано источников: {_model.SourceDocumentIds.Length}."; } finally { _syncing = false; } }
            if (args.PropertyName == nameof(GenerationViewModel.ScientificWorkspaceId)) { _syncing = true; try { _science.SelectedItem = (_science.ItemsSource as IEnumerable<ScientificWorkChoice>)?.FirstOrDefault(c => c.Id == (_model.ScientificWorkspaceId ?? Guid.Empty)); } finally { _syncing = false; } }
            // Runs on every model property change, so these controls follow IsGenerating and
            // ReviewBusy. The two refresh buttons are not set here.
            _documents.IsEnabled = _science.IsEnabled = _clear.IsEnabled = !_model.IsGenerating && !_model.ReviewBusy;
        };
        _model.PropertyChanged += _changed;
        Content = FluentControls.Card("Материалы библиотеки", _refresh, _documents, _clear, _scienceRefresh, _science, _status);
    }
    /// <summary>
    /// Unsubscribes first, then cancels the token so any awaited load skips its UI updates.
    /// </summary>
    public void Dispose() { _model.PropertyChanged -= _changed; _lifetime.Cancel(); _lifetime.Dispose(); }
}

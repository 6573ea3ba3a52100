/*
 * Runs the desktop flow that turns a history item or a local document into slides, with an
 * optional speech in PLUS mode: pick a source, get a quote, confirm, generate, then export PPTX or
 * DOCX. Every async entry point goes through GuardAsync, which admits one operation at a time,
 * supplies a cancellation token and turns exceptions into status text. Changing any parameter
 * calls Invalidate, which drops the quote, confirmation, session and slides and creates a new
 * request key. Notify raises a change for every property and refreshes every command, so the view
 * re-reads all state after each step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Export;
namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Desktop workflow for slides with an optional Student+ speech branch.</summary>
public sealed class PresentationComposer : INotifyPropertyChanged, IDisposable
{
    private readonly IAssistantWorkflowOrchestrator _api;
    private readonly IHistoryReadRepository _history;
    private readonly ILocalDocumentAttachService _documents;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IBallotBalanceRefreshSignal _balance;
    private readonly List<Command> _commands = new();
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _historyMore starts true so the first history load is allowed, then follows the server's
    /// HasMore flag.
    /// </summary>
    private bool _disposed, _plus, _intentConfirmed, _historyMore = true;
    /// <summary>
    /// _busy is a 0/1 flag changed only through Interlocked; _historyPage is the last page loaded,
    /// 0 before any load.
    /// </summary>
    private int _busy, _slideIndex, _historyPage;
    /// <summary>
    /// _key is sent as ClientRequestId and stays the same across retries until Invalidate replaces
    /// it.
    /// </summary>
    private string _text = "", _source = "", _preview = "", _theme = "", _key = Guid.NewGuid().ToString("N");
    private string _status = "Выберите работу из истории или загрузите документ. Цена появится до запуска.";
    private int _slideCount = 10, _minutes = 5;
    private GenerationHistorySummaryDto? _selectedHistory;
    private AssistantEstimateResponse? _quote;
    private Guid? _sessionId;
    private PresentationResult? _result;
    public ObservableCollection<GenerationHistorySummaryDto> HistoryItems { get; } = new();
    public ObservableCollection<PresentationSlide> Slides { get; } = new();
    public IReadOnlyList<int> SpeechDurations { get; } = new[] { 5, 7, 10 };
    public PresentationComposer(IAssistantWorkflowOrchestrator api, IHistoryReadRepository history, ILocalDocumentAttachService documents,
        IDialogService dialogs, IUserNotificationService notifications, IBallotBalanceRefreshSignal balance)
    {
        _api = api; _history = history; _documents = documents; _dialogs = dialogs; _notifications = notifications; _balance = balance;
        BrowseFileCommand = Add(BrowseAsync, () => !IsBusy);
        LoadHistoryCommand = Add(LoadHistoryAsync, () => !IsBusy && _historyMore);
        EstimateCommand = Add(EstimateAsync, () => CanGenerate);
        GenerateCommand = Add(GenerateAsync, () => CanGenerate);
        NewVersionCommand = Add(() => { Invalidate(); return Task.CompletedTask; }, () => !IsBusy && HasSource);
        ExportPptxCommand = Add(() => ExportAsync(false), () => !IsBusy && _sessionId.HasValue);
        ExportSpeechCommand = Add(() => ExportAsync(true), () => !IsBusy && _sessionId.HasValue && HasSpeech);
        CancelCommand = Add(() => { _cancellation?.Cancel(); return Task.CompletedTask; }, () => IsBusy);
        // With 10 slides the index stays within 0..9: Previous needs index > 0, and Next needs
        // index + 1 < 10.
        PreviousSlideCommand = Add(() => { _slideIndex--; Notify(); return Task.CompletedTask; }, () => !IsBusy && _slideIndex > 0);
        NextSlideCommand = Add(() => { _slideIndex++; Notify(); return Task.CompletedTask; }, () => !IsBusy && _slideIndex + 1 < Slides.Count);
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public ICommand BrowseFileCommand { get; }
    public ICommand LoadHistoryCommand { get; }
    public ICommand EstimateCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand NewVersionCommand { get; }
    public ICommand ExportPptxCommand { get; }
    public ICommand ExportSpeechCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PreviousSlideCommand { get; }
    public ICommand NextSlideCommand { get; }
    /// <summary>
    /// A history selection is a source on its own; local text must be 20 to 100000 characters, so
    /// 19 characters gives false.
    /// </summary>
    public bool IsBusy => _busy != 0; public bool CanEdit => !IsBusy && !_disposed; public bool HasSource => _selectedHistory is not null || (_text.Length >= 20 && _text.Length <= 100000);
    /// <summary>
    /// Once a session exists this stays false, so running again requires Invalidate through
    /// NewVersionCommand or a parameter change.
    /// </summary>
    public bool CanGenerate => CanEdit && !_sessionId.HasValue && HasSource && _theme.Length <= 500 && _slideCount is >= 3 and <= 30;
    public string SourceLabel => _source; public string PreviewText => _preview; public Guid? ResultSessionId => _sessionId;
    public bool HasSlides => Slides.Count > 0; public bool HasSpeech => !string.IsNullOrWhiteSpace(_result?.Speech); public string SpeechText => _result?.Speech ?? "";
    public PresentationSlide? CurrentSlide => _slideIndex >= 0 && _slideIndex < Slides.Count ? Slides[_slideIndex] : null; public string SlidePositionLabel => Slides.Count == 0 ? "—" : $"{_slideIndex + 1} / {Slides.Count}";
    public string Status => _status; public FileGenerationStatus? FileStatus { get; private set; }
    public string PriceLabel => _quote is null ? "Цена ещё не рассчитана" : _quote.IncludedInSubscription ? "Включено в подписку (1 доступная операция)" : $"До {_quote.MaxBallots} баллов; списание только за успешный результат";
    public string Title => IsPlus ? "PLUS: презентация и речь для защиты" : "Презентация из готовой работы";
    public string Description => IsPlus ? "Student+: слайды и согласованная речь на 5, 7 или 10 минут. Без подписки можно посмотреть возможности и выбрать исходную работу." : "Работа из истории или внешний документ → слайды → PowerPoint. Подписка не обязательна; сервер покажет цену в баллах.";
    /// <summary>
    /// Parameter setters are ignored while busy or disposed, and any real change discards the
    /// current quote and result.
    /// </summary>
    public bool IsPlus { get => _plus; set { if (CanEdit && _plus != value) { _plus = value; Invalidate(); } } }
    public string Theme { get => _theme; set { if (CanEdit && _theme != value) { _theme = value ?? ""; Invalidate(); } } }
    public int SlideCount { get => _slideCount; set { if (CanEdit && _slideCount != value) { _slideCount = value; Invalidate(); } } }
    /// <summary>
    /// Only 5, 7 or 10 is accepted; 6 is silently ignored.
    /// </summary>
    public int DefenceMinutes { get => _minutes; set { if (CanEdit && value is 5 or 7 or 10 && _minutes != value) { _minutes = value; Invalidate(); } } }
    public GenerationHistorySummaryDto? SelectedHistory
    {
        get => _selectedHistory;
        set
        {
            // Re-selecting the same item does nothing, so it keeps the existing quote and result.
            if (!CanEdit || value == _selectedHistory) return;
            _selectedHistory = value;
            if (value is not null)
            {
                // Clearing the local text makes BuildRequest send only HistoryId; the theme is
                // taken from the history item.
                _text = "";
                _source = $"История #{value.Id}: {value.WorkType} — {value.Theme}";
                _preview = "Текст будет загружен сервером из вашей истории, без повторной отправки документа.";
                _theme = value.Theme;
            }
            else
            {
                // Selecting always cleared _text, so after deselecting there is no source until a
                // file is loaded.
                _source = "";
                _preview = "";
            }

            Invalidate();
        }
    }
    public Task LoadHistoryAsync() => GuardAsync(async ct =>
    {
        // Asks for the page after the last one loaded, 25 items each. Items whose Id is already
        // listed are skipped, so overlapping pages add no duplicates.
        var page = await _history.GetPageAsync(_historyPage + 1, 25, ct).ConfigureAwait(true);
        foreach (var item in page.Items.Where(i => HistoryItems.All(x => x.Id != i.Id)))
            HistoryItems.Add(item);
        // The counter advances only after a successful fetch, so a failed load retries the same
        // page.
        _historyPage++;
        _historyMore = page.HasMore;
        _status = HistoryItems.Count == 0
            ? "В истории пока нет работ. Можно загрузить DOCX, TXT, MD или PDF с текстовым слоем."
            : "Выберите исходную работу из списка.";
    });
    public Task BrowseAsync() => GuardAsync(async ct =>
    {
        var select = await _dialogs.OpenFileDialogAsync(_documents.OpenFileDialogFilter, false, ct).ConfigureAwait(true);
        var path = select?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path)) return;
        var document = await _documents.AttachFromPathAsync(path, 2000, ct).ConfigureAwait(true);
        // Same bounds as HasSource. On rejection the previous source stays as it was.
        if (!document.Success || document.PlainText.Length < 20 || document.PlainText.Length > 100000)
        { _status = "Нужен текстовый документ от 20 до 100 000 символов. Сканы без текстового слоя не поддерживаются."; return; }
        // Fields are assigned directly because the SelectedHistory setter checks CanEdit, which is
        // false inside GuardAsync.
        _selectedHistory = null; _text = document.PlainText; _source = Path.GetFileName(path); _preview = document.PreviewText;
        Invalidate(); _status = $"Прочитано {_text.Length:N0} символов локально. Исходный файл не загружается.";
    });
    public Task EstimateAsync() => GuardAsync(async ct => { if (HasSource) await QuoteAsync(BuildRequest(), ct).ConfigureAwait(true); });
    public Task GenerateAsync() => GuardAsync(async ct =>
    {
        // These checks repeat CanGenerate because the public method can be called without the
        // command's guard.
        if (!HasSource || _slideCount is < 3 or > 30 || _theme.Length > 500 || _sessionId.HasValue) return;
        var request = BuildRequest();
        // Confirmation is needed once per key. If a confirmed run is cancelled, the retry skips
        // the quote and dialog and sends the same ClientRequestId.
        if (!_intentConfirmed)
        {
            if (!await QuoteAsync(request, ct).ConfigureAwait(true)) return;
            if (!await _notifications.ShowConfirmationAsync(Title + "\n" + PriceLabel + "\nПродолжить?", "Подтверждение стоимости").ConfigureAwait(true)) return;
            _intentConfirmed = true;
        }
        // Stops here if cancellation was requested while the confirmation dialog was open.
        ct.ThrowIfCancellationRequested();
        FileStatus = new FileGenerationStatus("Презентация PPTX", "Ожидание готовой презентации от сервера…");
        _status = "Создаём слайды. Можно отменить ожидание; повтор запроса не приводит к двойному списанию.";
        Notify();
        var outcome = await _api.RunPresentationAsync(request, ct).ConfigureAwait(true);
        // A failed outcome is reported and returned without throwing, so GuardAsync's catch blocks
        // do not overwrite this status.
        if (!outcome.Success || outcome.Result is null || outcome.SessionId is null)
        { _status = AssistantTaskAnalytics.MapCommonError(outcome.ErrorMessage); FileStatus.Finish(FileGenerationOutcome.Failed, _status); _notifications.ShowWarning(_status); return; }
        // Resets to the first slide and replaces the whole collection with the server's slides.
        _result = outcome.Result; _sessionId = outcome.SessionId; _slideIndex = 0; Slides.Clear(); foreach (var slide in outcome.Result.Slides) Slides.Add(slide);
        _status = outcome.ChargedBallots > 0 ? $"Готово. Списано {outcome.ChargedBallots} баллов." : "Готово. Операция включена в подписку.";
        FileStatus.Finish(FileGenerationOutcome.Succeeded, "Презентация готова на сервере. Можно сохранить PowerPoint.");
        // The balance is refreshed only when ballots were actually charged.
        if (outcome.ChargedBallots > 0) _balance.RequestRefresh();
    });
    private async Task<bool> QuoteAsync(PresentationRequest request, CancellationToken ct)
    {
        var quote = await _api.EstimatePresentationAsync(request, ct).ConfigureAwait(true);
        // Zero or negative MaxBallots counts as no quote. In PLUS mode the quote must also be
        // covered by the subscription; otherwise GenerateAsync stops.
        if (quote.MaxBallots <= 0 || (IsPlus && !quote.IncludedInSubscription))
        { _quote = null; _status = IsPlus ? "Для презентации с речью нужна активная Student+ и доступный лимит." : "Цена недоступна. Проверьте исходный документ и доступность сервиса."; return false; }
        _quote = quote; _status = PriceLabel; Notify(); return true;
    }
    /// <summary>
    /// A history source sends HistoryId with no text and a fixed file name, while a local source
    /// sends its text and file name. DefenceMinutes is 0 unless PLUS is on.
    /// </summary>
    private PresentationRequest BuildRequest() => new() { HistoryId = _selectedHistory?.Id, PlainText = _selectedHistory is null ? _text : null, FileName = _selectedHistory is null ? _source : "history-source.txt", Theme = _theme, SlideCount = _slideCount, DefenceMinutes = _plus ? _minutes : 0, ClientRequestId = _key };
    public Task ExportAsync(bool speech) => GuardAsync(async ct =>
    {
        // Captures the session id; a speech export also requires non-blank speech text.
        if (_sessionId is not { } id || (speech && !HasSpeech)) return;
        var path = await _dialogs.SaveFileDialogAsync(speech ? "Word|*.docx" : "PowerPoint|*.pptx", speech ? "speech.docx" : "presentation.pptx", ct).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(path)) return;
        // The local operation keeps reporting on this export even though FileStatus is shared with
        // generation.
        var operation = FileStatus = new FileGenerationStatus(speech ? "Речь для защиты DOCX" : "Презентация PPTX", "Загрузка готового файла…");
        Notify();
        var actualSlides = 0;
        // PublishAsync gets a writer that fills a temporary path and a validator for it. An
        // exception from either reaches GuardAsync, which marks the operation Failed.
        await GeneratedFile.PublishAsync(
            path,
            async temporary =>
            {
                // FileMode.Truncate empties an existing file and throws if the temporary file does
                // not exist.
                await using var stream = new FileStream(temporary, FileMode.Truncate, FileAccess.Write, FileShare.None, 81920, true);
                if (speech) await _api.DownloadPresentationSpeechAsync(id, stream, ct).ConfigureAwait(true);
                else await _api.DownloadPresentationPptxAsync(id, stream, ct).ConfigureAwait(true);
                await stream.FlushAsync(ct).ConfigureAwait(true);
                operation.Advance(1, "Проверка структуры файла…");
            },
            temporary =>
            {
                if (speech) GeneratedFile.ValidateDocx(temporary);
                else
                {
                    actualSlides = GeneratedFile.CountSlides(temporary);
                    // The file must contain as many slides as are shown; e.g. 10 shown but 9 in
                    // the file throws "presentation_slide_count_mismatch".
                    if (actualSlides != Slides.Count) throw new InvalidDataException("presentation_slide_count_mismatch");
                }
            },
            ct).ConfigureAwait(true);
        _status = speech ? "Речь сохранена в DOCX." : "Презентация сохранена в PPTX.";
        operation.Finish(FileGenerationOutcome.Succeeded, _status, path, speech ? null : $"Слайдов в файле: {actualSlides}");
    });
    private async Task GuardAsync(Func<CancellationToken, Task> action)
    {
        // The compare-and-swap lets exactly one operation run. A second call while busy or after
        // Dispose returns at once and does nothing.
        if (_disposed || Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        // _cancellation is cleared in finally before the using disposes the source, so Cancel and
        // Dispose never reach a disposed source.
        using var cancel = new CancellationTokenSource(); _cancellation = cancel; Notify();
        // ConfigureAwait(true) resumes on the captured synchronization context, where the
        // collections and properties are updated. Cancellation ends as Interrupted, and any other
        // exception ends as Failed with an error notification; none escape.
        try { await action(cancel.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { _status = "Ожидание прервано. Повтор использует тот же ключ."; FileStatus?.Finish(FileGenerationOutcome.Interrupted, _status); }
        catch (Exception) { _status = "Не удалось выполнить операцию. Проверьте подключение или доступность файла."; FileStatus?.Finish(FileGenerationOutcome.Failed, _status); _notifications.ShowError(_status); }
        finally { _cancellation = null; Interlocked.Exchange(ref _busy, 0); Notify(); }
    }
    /// <summary>
    /// FileStatus is left unchanged so the last file operation stays visible.
    /// </summary>
    private void Invalidate() { _key = Guid.NewGuid().ToString("N"); _intentConfirmed = false; _quote = null; _sessionId = null; _result = null; _slideIndex = 0; Slides.Clear(); _status = "Параметры изменены. Перед запуском будет рассчитана новая цена."; Notify(); }
    /// <summary>
    /// Every command is also disabled after disposal, whatever its own condition.
    /// </summary>
    private Command Add(Func<Task> execute, Func<bool> enabled) { var c = new Command(execute, () => !_disposed && enabled()); _commands.Add(c); return c; }
    /// <summary>
    /// An empty property name signals that all properties changed; each command then re-queries
    /// CanExecute.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); foreach (var c in _commands) c.Refresh(); }
    /// <summary>
    /// Repeated calls are ignored. A running operation is cancelled, and GuardAsync refuses new
    /// ones.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _cancellation?.Cancel(); Notify(); }
    private sealed class Command : ICommand
    {
        private readonly Func<Task> execute; private readonly Func<bool> enabled;
        public Command(Func<Task> execute, Func<bool> enabled) { this.execute = execute; this.enabled = enabled; }
        public event EventHandler? CanExecuteChanged; public bool CanExecute(object? parameter) => enabled();
        /// <summary>
        /// ICommand.Execute returns void, hence async void. CanExecute is checked again because
        /// callers may invoke Execute without checking it first.
        /// </summary>
        public async void Execute(object? parameter) { if (CanExecute(parameter)) await execute().ConfigureAwait(true); }
        public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

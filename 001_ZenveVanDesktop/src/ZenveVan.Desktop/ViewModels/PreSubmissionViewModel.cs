/*
 * Runs a pre-submission check on a chosen DOCX. Picking a file triggers a local audit whose
 * findings fill Findings. When the report has automatic fixes, the file is uploaded, a price is
 * quoted, the user confirms, the fix runs remotely and the resulting session can be downloaded and
 * saved. A single IsBusy flag keeps these operations from overlapping. Each command's CanExecute
 * reads that flag, and Refresh re-queries them. Changing the requirements or WelreRio clears the
 * stored report and session.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Infrastructure.Documents;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Desktop.ViewModels;

public sealed class PreSubmissionViewModel : ViewModelBase, IDisposable
{
    private readonly IPreSubmissionClient _client;
    private readonly IAssistantApiClient _assistant;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IBallotBalanceRefreshSignal _balance;
    /// <summary>
    /// Published only while an audit or fix is running, so that Cancel and Dispose can reach it.
    /// Export never sets it.
    /// </summary>
    private CancellationTokenSource? _source;
    private bool _busy;
    private PreSubmissionReport? _report;
    /// <summary>
    /// Set only by a successful fix. A non-null value is what enables export.
    /// </summary>
    private Guid? _session;
    private string _path = "", _requirements = "", _status = "Выберите DOCX. Проверка оформления выполняется локально и бесплатно.";
    private bool _spb = true;

    public ObservableCollection<DocumentAuditFinding> Findings { get; } = new();

    public PreSubmissionViewModel(
        IPreSubmissionClient client,
        IAssistantApiClient assistant,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IBallotBalanceRefreshSignal balance)
    {
        _client = client;
        _assistant = assistant;
        _dialogs = dialogs;
        _notifications = notifications;
        _balance = balance;
        OpenCommand = new AsyncRelayCommand(OpenAsync, () => !IsBusy);
        // File.Exists is checked only when CanExecute is re-queried, which happens through
        // Refresh.
        AuditCommand = new AsyncRelayCommand(AuditAsync, () => !IsBusy && File.Exists(Path));
        FixCommand = new AsyncRelayCommand(FixAsync, () => !IsBusy && _report?.HasAutomaticFixes == true && File.Exists(Path));
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => !IsBusy && _session is not null);
        // When nothing is running, _source is null and cancelling does nothing.
        CancelCommand = new RelayCommand<object?>(_ => _source?.Cancel());
    }

    public string Path { get => _path; private set { Set(ref _path, value); Refresh(); } }
    /// <summary>
    /// Edits are ignored while busy. An accepted change discards the report and session, because
    /// they were produced from the old inputs.
    /// </summary>
    public string Requirements { get => _requirements; set { if (!IsBusy && Set(ref _requirements, value)) Invalidate(); } }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool WelreRio { get => _spb; set { if (!IsBusy && Set(ref _spb, value)) Invalidate(); } }
    public bool CanEdit => !IsBusy;
    /// <summary>
    /// Every assignment, not only a change, raises CanEdit and re-queries the commands.
    /// </summary>
    public bool IsBusy { get => _busy; private set { Set(ref _busy, value); OnPropertyChanged(nameof(CanEdit)); Refresh(); } }
    public ICommand OpenCommand { get; }
    public ICommand AuditCommand { get; }
    public ICommand FixCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CancelCommand { get; }

    private async Task OpenAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        var selected = false;
        try
        {
            var path = (await _dialogs.OpenFileDialogAsync("Документ Word|*.docx", multiSelect: false))?.FirstOrDefault();
            // A cancelled dialog returns here, but the finally block still clears IsBusy.
            if (path is null) return;
            Path = path;
            Invalidate();
            selected = true;
        }
        catch (Exception) { Status = "Не удалось открыть файл. Попробуйте ещё раз."; }
        finally { IsBusy = false; }
        // The audit starts only after finally has cleared IsBusy, because AuditAsync returns at
        // once while the view model is busy.
        if (selected) await AuditAsync();
    }

    private void Invalidate()
    {
        _session = null;
        _report = null;
        Findings.Clear();
        Refresh();
    }

    private void Apply(PreSubmissionReport report)
    {
        _report = report;
        Findings.Clear();
        foreach (var finding in report.Findings) Findings.Add(finding);
        Refresh();
    }

    private async Task AuditAsync()
    {
        if (IsBusy || !File.Exists(Path)) return;
        IsBusy = true;
        // The using disposal runs after the finally block, so _source is already null by the time
        // the source is disposed.
        using var source = new CancellationTokenSource();
        _source = source;
        try
        {
            Status = "Проверяем структуру и оформление…";
            Apply(await PreSubmissionAuditor.InspectAsync(Path, WelreRio, Requirements, source.Token));
            Status = "Проверка завершена. Ошибки содержания и достоверность источников требуют отдельной проверки; замечания указаны ниже.";
        }
        catch (OperationCanceledException) { Status = "Проверка отменена."; }
        catch (Exception) { Status = "Не удалось проверить DOCX. Проверьте формат, размер и доступность файла."; Invalidate(); }
        finally { _source = null; IsBusy = false; }
    }

    private async Task FixAsync()
    {
        if (IsBusy || _report?.HasAutomaticFixes != true) return;
        IsBusy = true;
        using var source = new CancellationTokenSource();
        _source = source;
        try
        {
            Status = "Подготавливаем исправление…";
            // The original is opened read-only and is only uploaded, never written.
            await using var content = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var upload = await _assistant.UploadAsync(content, System.IO.Path.GetFileName(Path), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", source.Token);
            var request = new PreSubmissionRequest
            {
                UploadId = upload.UploadId,
                WelreRio = WelreRio,
                Requirements = Requirements,
                ClientRequestId = Guid.NewGuid().ToString("N")
            };
            var estimate = await _client.QuoteAsync(request, source.Token);
            // Declining returns after the upload and quote have already happened. The finally
            // block still requests a balance refresh.
            if (!await _notifications.ShowConfirmationAsync($"Исправить всё автоматически исправляемое: {estimate.EstimatedBallots} баллов. Текст сохранится. Источники и недостающие разделы не будут выдуманы; ручные замечания останутся. Продолжить?", "Проверка перед сдачей"))
            {
                Status = "Исправление отменено. Документ не изменён.";
                return;
            }
            var response = await _client.FixAsync(request, source.Token);
            // On failure the previous report and session are left as they were.
            if (!response.Success || response.Result is null)
            {
                Status = "Исправление не выполнено. Проверьте баланс, историю и соединение перед повтором.";
                return;
            }
            _session = response.SessionId;
            // The findings are replaced by the report for the corrected version, so the remaining
            // count matches the list.
            Apply(response.Result.Report);
            Status = $"Новая версия готова. Исправлено {response.Result.CorrectedCount}, осталось {response.Result.UnresolvedCount}. Списано {response.ChargedBallots} баллов. Оригинал не изменён; сохраните новый DOCX и проверьте оставшиеся замечания.";
        }
        catch (OperationCanceledException) { Status = "Операция прервана. Проверьте историю и баланс перед повтором."; }
        catch (Exception) { Status = "Не удалось выполнить исправление. Проверьте авторизацию, баланс и историю перед повтором."; }
        finally { _source = null; IsBusy = false; _balance.RequestRefresh(); }
    }
    /// <summary>
    /// Replaced on each export with the progress object for that save.
    /// </summary>
    public FileGenerationStatus? FileStatus { get; private set; }

    private async Task ExportAsync()
    {
        // The pattern copies the session id before any await, so a later Invalidate does not
        // change which session gets downloaded.
        if (_session is not { } id || IsBusy) return;
        IsBusy = true;
        try
        {
            var path = await _dialogs.SaveFileDialogAsync("Документ Word|*.docx", "Zalsalia-corrected.docx");
            if (path is null) return;
            var operation = FileStatus = new FileGenerationStatus("Исправленный документ DOCX", "Загрузка готового файла…");
            // The download and the write both run inside the delegate given to the progress
            // object. Advance is called between the two steps.
            await operation.SaveAsync(path, async () =>
            {
                var content = await _client.DownloadAsync(id);
                operation.Advance(1, "Проверка структуры DOCX…");
                await GeneratedFile.WriteDocxAsync(path, content);
            });
            Status = "Исправленный DOCX сохранён.";
        }
        catch (Exception) { Status = "Не удалось сохранить DOCX. Проверьте доступ к папке и соединение."; }
        finally { IsBusy = false; }
    }

    private void Refresh()
    {
        // CancelCommand is not in this list because it is a RelayCommand with no condition.
        foreach (var command in new ICommand?[] { OpenCommand, AuditCommand, FixCommand, ExportCommand })
            (command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// This only cancels. The running method owns the source and disposes it when it finishes.
    /// </summary>
    public void Dispose() => _source?.Cancel();
}

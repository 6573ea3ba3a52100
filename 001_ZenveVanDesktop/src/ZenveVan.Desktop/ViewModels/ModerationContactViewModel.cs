/*
 * Lets the user send a typed message to moderation and see their earlier messages and suggestions,
 * along with any moderator replies. The constructor starts a history load without awaiting it.
 * Sending validates the text, saves it to the local store, queues it for sync, clears the input
 * and then reloads the history. The IsSending and IsLoadingHistory flags control when both
 * commands are enabled. History is fetched by client fingerprint, merged from two lists and sorted
 * newest first. Replies are marked as seen only after a load succeeds.
 */
using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Security;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZenveVan.Desktop.ViewModels;

public class ModerationContactViewModel : ViewModelBase
{
    private readonly ILocalDictionaryStore _localStore;
    private readonly ISuggestionSyncService _syncService;
    private readonly ISuggestionSubmitClient _submitClient;
    private readonly IClientFingerprintService _fingerprintService;
    private readonly IUserNotificationService _notificationService;
    private readonly IModerationReplyNotificationTracker _replyTracker;
    private bool _isSending;
    private bool _isLoadingHistory;
    private string _message = string.Empty;
    private ModerationMessageType _selectedType = ModerationMessageType.Feedback;
    /// <summary>
    /// Shown until the first load finishes, after which it is replaced by either a result text or a
    /// failure text.
    /// </summary>
    private string _historyHint = "Загрузка истории…";

    public ModerationContactViewModel(
        ILocalDictionaryStore localStore,
        ISuggestionSyncService syncService,
        ISuggestionSubmitClient submitClient,
        IClientFingerprintService fingerprintService,
        IUserNotificationService notificationService,
        IModerationReplyNotificationTracker replyTracker)
    {
        _localStore = localStore;
        _syncService = syncService;
        _submitClient = submitClient;
        _fingerprintService = fingerprintService;
        _notificationService = notificationService;
        _replyTracker = replyTracker;

        HistoryItems = new ObservableCollection<FeedbackHistoryItem>();

        // Send stays disabled while a send or a history load is running and while Message is
        // blank. The setters of all three values re-raise CanExecuteChanged so the button follows
        // them.
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsSending && !IsLoadingHistory && !string.IsNullOrWhiteSpace(Message));
        RefreshHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync, () => !IsLoadingHistory);
        MessageTypes = new ObservableCollection<ModerationMessageType>
        {
            ModerationMessageType.Bug,
            ModerationMessageType.Suggestion,
            ModerationMessageType.Feedback,
            ModerationMessageType.ModerationRequest
        };

        // Fire-and-forget is workable because LoadHistoryAsync catches every exception itself and
        // reports it through the hint and a warning.
        _ = LoadHistoryAsync();
    }

    public ObservableCollection<ModerationMessageType> MessageTypes { get; }

    public ObservableCollection<FeedbackHistoryItem> HistoryItems { get; }

    public string HistoryHint
    {
        get => _historyHint;
        private set => Set(ref _historyHint, value);
    }

    public string Message
    {
        get => _message;
        set
        {
            // Set returns true only when the value actually changes, so the command is
            // re-evaluated only on real edits.
            if (Set(ref _message, value))
            {
                (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public ModerationMessageType SelectedType
    {
        get => _selectedType;
        set => Set(ref _selectedType, value);
    }

    public bool IsSending
    {
        get => _isSending;
        private set
        {
            if (Set(ref _isSending, value))
            {
                (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoadingHistory
    {
        get => _isLoadingHistory;
        private set
        {
            if (Set(ref _isLoadingHistory, value))
            {
                (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (RefreshHistoryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public System.Windows.Input.ICommand SendCommand { get; }

    public System.Windows.Input.ICommand RefreshHistoryCommand { get; }

    private async Task LoadHistoryAsync()
    {
        IsLoadingHistory = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the collection edits that
            // follow run where the load started, typically the UI thread.
            var feedback = await _submitClient.GetUserFeedbackAsync(_fingerprintService.GetFingerprint()).ConfigureAwait(true);
            // Clearing happens after the fetch succeeds, so a failed request leaves the previous
            // items on screen.
            HistoryItems.Clear();

            foreach (var message in feedback.Messages)
            {
                HistoryItems.Add(new FeedbackHistoryItem
                {
                    Title = $"Сообщение · {FormatMessageType(message.Type)}",
                    Body = message.Message,
                    Reply = message.ModeratorReply,
                    StatusLabel = FormatMessageStatus(message.Status, message.ModeratorReply),
                    SortDate = message.RepliedAt ?? message.CreatedAt
                });
            }

            foreach (var suggestion in feedback.Suggestions)
            {
                // Any Kind other than exactly "Teacher", including null or an unknown value, gets
                // the work-type prefix.
                var prefix = suggestion.Kind == "Teacher" ? "Преподаватель" : "Тип работы";
                HistoryItems.Add(new FeedbackHistoryItem
                {
                    Title = $"{prefix}: {suggestion.Title}",
                    Body = FormatSuggestionStatus(suggestion.Status),
                    Reply = suggestion.ReviewerComment,
                    StatusLabel = FormatSuggestionStatus(suggestion.Status),
                    SortDate = suggestion.ReviewedAt ?? suggestion.CreatedAt
                });
            }

            // ToList must run before Clear because OrderByDescending is lazy over HistoryItems
            // itself. Clearing first would empty the source and lose every item. The collection is
            // rebuilt this way because ObservableCollection has no in-place sort.
            var sorted = HistoryItems.OrderByDescending(x => x.SortDate).ToList();
            HistoryItems.Clear();
            foreach (var item in sorted)
            {
                HistoryItems.Add(item);
            }

            HistoryHint = HistoryItems.Count == 0
                ? "Пока нет ответов модерации. Отправьте сообщение — ответ появится здесь после обработки."
                : $"Записей: {HistoryItems.Count}. Ответы модератора отображаются ниже ваших сообщений.";

            // Runs only after the list has been rebuilt. If the fetch throws, replies stay unseen.
            // If this call throws, the failure hint replaces the count even though the items are
            // already shown.
            await _replyTracker.MarkAllAsSeenAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            HistoryHint = "Не удалось загрузить историю. Проверьте подключение к интернету.";
            _notificationService.ShowWarning(UserFacingErrorMapper.ToUserMessage(ex, "загрузка истории модерации"));
        }
        finally
        {
            // Resetting the flag in finally re-enables both commands after a failure as well.
            IsLoadingHistory = false;
        }
    }

    private async Task SendAsync()
    {
        // Validation runs before IsSending is set, so invalid input only produces a warning and
        // nothing is stored. The sanitized value, not the raw Message, is what gets saved.
        var validation = ValidationService.ValidateModerationMessage(Message);
        if (!validation.IsValid)
        {
            _notificationService.ShowWarning(validation.ErrorMessage ?? "Некорректное сообщение.");
            return;
        }

        IsSending = true;
        try
        {
            var entry = await _localStore.AddLocalMessageAsync(new LocalModerationMessageEntry
            {
                Type = SelectedType,
                Message = validation.SanitizedValue
            }).ConfigureAwait(true);

            // The entry returned by the local store is what gets queued. If queuing throws, the
            // local entry already exists, but Message is kept and an error is shown instead of
            // success.
            await _syncService.EnqueueMessageAsync(entry).ConfigureAwait(true);
            Message = string.Empty;
            _notificationService.ShowSuccess("Сообщение отправлено.");
            // Awaited while IsSending is still true. Any load failure is handled inside
            // LoadHistoryAsync, so it never turns a successful send into a send error.
            await LoadHistoryAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(UserFacingErrorMapper.ToUserMessage(ex, "отправка сообщения"));
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>
    /// The server sends the type as a string, which is matched against the enum member names. Any
    /// unknown string is shown as is.
    /// </summary>
    private static string FormatMessageType(string type)
    {
        return type switch
        {
            nameof(ModerationMessageType.Bug) => "Ошибка",
            nameof(ModerationMessageType.Suggestion) => "Предложение",
            nameof(ModerationMessageType.Feedback) => "Отзыв",
            nameof(ModerationMessageType.ModerationRequest) => "Запрос",
            _ => type
        };
    }

    /// <summary>
    /// The guarded "Resolved" arm must come first. Otherwise the plain "Resolved" arm would always
    /// win, and a non-blank reply would never show the reply label.
    /// </summary>
    private static string FormatMessageStatus(string status, string? reply)
    {
        return status switch
        {
            "Resolved" when !string.IsNullOrWhiteSpace(reply) => "Есть ответ модератора",
            "Resolved" => "Обработано",
            "Deferred" => "Отложено модератором",
            "Archived" => "В архиве",
            "New" => "Ожидает ответа",
            _ => status
        };
    }

    /// <summary>
    /// Statuses not listed here fall through and are shown raw.
    /// </summary>
    private static string FormatSuggestionStatus(string status)
    {
        return status switch
        {
            "Approved" => "Одобрено",
            "Rejected" => "Отклонено",
            "Merged" => "Объединено с существующей записью",
            "Duplicate" => "Дубликат",
            "Expired" => "Истекло",
            "Pending" => "На модерации",
            _ => status
        };
    }
}

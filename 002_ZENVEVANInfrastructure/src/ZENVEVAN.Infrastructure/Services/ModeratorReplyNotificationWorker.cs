using System.Linq;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class ModeratorReplyNotificationWorker : IModerationReplyNotificationTracker, IDisposable
{
    private const int MaxStartupToasts = 5;

    private readonly ISuggestionSubmitClient _submitClient;
    private readonly IClientFingerprintService _fingerprintService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly ISettingsPersistence _settingsPersistence;
    private readonly IInAppToastService _toastService;
    private readonly ILogger<ModeratorReplyNotificationWorker> _logger;
    private Task? _loopTask;
    private bool _disposed;
    private int _unreadCount;
    private readonly CancellationTokenSource _cts = new();

    public event EventHandler? UnreadCountChanged;

    public int UnreadCount => _unreadCount;

    public ModeratorReplyNotificationWorker(
        ISuggestionSubmitClient submitClient,
        IClientFingerprintService fingerprintService,
        IAuthenticationService authenticationService,
        ICurrentUserAccessor currentUserAccessor,
        ISettingsPersistence settingsPersistence,
        IInAppToastService toastService,
        ILogger<ModeratorReplyNotificationWorker> logger)
    {
        _submitClient = submitClient;
        _fingerprintService = fingerprintService;
        _authenticationService = authenticationService;
        _currentUserAccessor = currentUserAccessor;
        _settingsPersistence = settingsPersistence;
        _toastService = toastService;
        _logger = logger;
    }

    public void Start()
    {
        if (_loopTask is not null)
        {
            return;
        }

        _loopTask = Task.Run(RunLoopAsync);
    }

    private async Task RunLoopAsync()
    {
        CancellationToken token;
        try
        {
            token = _cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(notifyPending: false, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
            {
                _logger.LogDebug(ex, "Moderation reply notification check failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(5), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void RequestRefresh() => _ = CheckAsync(notifyPending: false);

    public void TriggerCheck(bool notifyPending = false) => _ = CheckAsync(notifyPending);

    public async Task MarkAllAsSeenAsync(CancellationToken cancellationToken = default)
    {
        if (!_authenticationService.IsAuthenticated)
        {
            return;
        }

        string userId;
        try
        {
            userId = _currentUserAccessor.GetRequiredUserId();
        }
        catch
        {
            return;
        }

        try
        {
            var feedback = await _submitClient.GetUserFeedbackAsync(_fingerprintService.GetFingerprint(), cancellationToken).ConfigureAwait(false);
            await _settingsPersistence.LoadAsync(cancellationToken).ConfigureAwait(false);

            var replyKeys = CollectReplyKeys(feedback);
            _settingsPersistence.Set(GetSeenKey(userId), replyKeys.ToList());
            await _settingsPersistence.SaveAsync(cancellationToken).ConfigureAwait(false);
            SetUnreadCount(0);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to mark moderation replies as seen");
        }
    }

    internal async Task CheckAsync(bool notifyPending, CancellationToken cancellationToken = default)
    {
        if (!_authenticationService.IsAuthenticated)
        {
            return;
        }

        string userId;
        try
        {
            userId = _currentUserAccessor.GetRequiredUserId();
        }
        catch
        {
            return;
        }

        UserFeedbackDto feedback;
        try
        {
            feedback = await _submitClient.GetUserFeedbackAsync(_fingerprintService.GetFingerprint(), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        await _settingsPersistence.LoadAsync(cancellationToken).ConfigureAwait(false);

        var replyItems = BuildReplyItems(feedback);
        if (replyItems.Count == 0)
        {
            SetUnreadCount(0);
            return;
        }

        var seenKey = GetSeenKey(userId);
        var seen = new HashSet<string>(
            _settingsPersistence.Get<List<string>>(seenKey) ?? [],
            StringComparer.Ordinal);

        var pending = replyItems
            .Where(x => !seen.Contains(x.Key))
            .OrderBy(x => x.SortDate)
            .ToList();

        SetUnreadCount(pending.Count);

        if (pending.Count == 0 || !notifyPending || !_toastService.HasSubscribers)
        {
            return;
        }

        var toNotify = pending.TakeLast(MaxStartupToasts).ToList();
        foreach (var item in toNotify)
        {
            seen.Add(item.Key);
            _toastService.Show(new InAppToast
            {
                Title = item.Title,
                Message = NotificationTextHelper.Truncate(item.Reply),
                Kind = InAppToastKind.Info,
                Duration = TimeSpan.FromSeconds(8)
            });
        }

        _settingsPersistence.Set(seenKey, seen.ToList());
        await _settingsPersistence.SaveAsync(cancellationToken).ConfigureAwait(false);
        SetUnreadCount(replyItems.Count(x => !seen.Contains(x.Key)));
    }

    private void SetUnreadCount(int count)
    {
        if (_unreadCount == count)
        {
            return;
        }

        _unreadCount = count;
        UnreadCountChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string GetSeenKey(string userId) => $"SeenModerationReplies:{userId}";

    private static HashSet<string> CollectReplyKeys(UserFeedbackDto feedback)
    {
        return BuildReplyItems(feedback).Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
    }

    private static List<ModerationReplyItem> BuildReplyItems(UserFeedbackDto feedback)
    {
        var items = new List<ModerationReplyItem>();

        foreach (var message in feedback.Messages)
        {
            if (!string.IsNullOrWhiteSpace(message.ModeratorReply))
            {
                items.Add(new ModerationReplyItem(
                    $"msg:{message.Id}",
                    "Ответ модерации",
                    message.ModeratorReply,
                    message.RepliedAt ?? message.CreatedAt));
            }
        }

        foreach (var suggestion in feedback.Suggestions)
        {
            if (!string.IsNullOrWhiteSpace(suggestion.ReviewerComment))
            {
                var kindLabel = suggestion.Kind == "Teacher" ? "Преподаватель" : "Тип работы";
                items.Add(new ModerationReplyItem(
                    $"sug:{suggestion.Id}",
                    $"{kindLabel}: ответ модерации",
                    suggestion.ReviewerComment,
                    suggestion.ReviewedAt ?? suggestion.CreatedAt));
            }
        }

        return items;
    }

    private sealed record ModerationReplyItem(string Key, string Title, string Reply, DateTime SortDate);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _cts.Dispose();
    }
}

/*
 * Works out, per assistant feature key, whether the feature may run and what subscription UI to
 * show, and keeps that answer in a case-insensitive cache. Reads fall back to a state built from
 * the locally known subscription and usage when nothing is cached. Refreshes ask the subscription
 * client about the mapped task type and store the mapped answer. Any subscription state change
 * clears the whole cache, so later reads rebuild from local state until the next refresh. Every
 * refresh and every state change raises AccessChanged.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZenveVan.Desktop.Helpers;

namespace ZenveVan.Desktop.Services;

public sealed class AssistantSubscriptionUiAccessService : IAssistantSubscriptionUiAccess
{
    private readonly ISubscriptionClient _client;
    private readonly ISubscriptionStateService _state;
    /// <summary>
    /// Keys compare case-insensitively here, but TryMapFeatureKey matches exact case, so a key like
    /// "exam" is cached yet is never sent to the server.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AssistantSubscriptionUiState> _featureCache = new(StringComparer.OrdinalIgnoreCase);

    public AssistantSubscriptionUiAccessService(
        ISubscriptionClient client,
        ISubscriptionStateService state)
    {
        _client = client;
        _state = state;
        // Clearing the cache drops server-derived answers, so later GetFeatureState calls rebuild
        // from the new local state until the next refresh.
        _state.StateChanged += (_, _) =>
        {
            _featureCache.Clear();
            RaiseAccessChanged();
        };
    }

    public event EventHandler? AccessChanged;

    /// <summary>
    /// Both flags must be on; otherwise every feature is reported as LegacyBilling and may run.
    /// </summary>
    public bool IsSubscriptionBillingActive =>
        _state.Current.SubscriptionsEnabled && _state.Current.AssistantRequireSubscription;

    /// <summary>
    /// A miss is built from local state each time and is not stored, so only RefreshFeatureAsync
    /// fills the cache.
    /// </summary>
    public AssistantSubscriptionUiState GetFeatureState(string featureKey)
    {
        if (_featureCache.TryGetValue(featureKey, out var cached))
        {
            return cached;
        }

        return BuildFromLocalState(featureKey);
    }

    /// <summary>
    /// Each path writes the cache entry before raising AccessChanged, so listeners that call
    /// GetFeatureState read the new value.
    /// </summary>
    public async Task RefreshFeatureAsync(string featureKey, CancellationToken cancellationToken = default)
    {
        if (!IsSubscriptionBillingActive)
        {
            _featureCache[featureKey] = LegacyState();
            RaiseAccessChanged();
            return;
        }

        // Keys with no task type still get an entry built from local data, with no server call.
        if (!TryMapFeatureKey(featureKey, out var taskType))
        {
            _featureCache[featureKey] = BuildFromLocalState(featureKey);
            RaiseAccessChanged();
            return;
        }

        try
        {
            var access = await _client.GetTaskAccessAsync(taskType, cancellationToken).ConfigureAwait(false);
            _featureCache[featureKey] = MapAccess(access, featureKey);
        }
        catch
        {
            _featureCache[featureKey] = BuildFromLocalState(featureKey);
        }

        RaiseAccessChanged();
    }

    public string GetSubscribeButtonLabel(string featureKey) =>
        GetFeatureState(featureKey).SubscribeButtonLabel;

    /// <summary>
    /// Decides in order: billing off gives legacy, an inactive subscription gives the paywall, a
    /// used-up limit gives the limit panel, and anything else counts as included.
    /// </summary>
    private AssistantSubscriptionUiState BuildFromLocalState(string featureKey)
    {
        if (!IsSubscriptionBillingActive)
        {
            return LegacyState();
        }

        var current = _state.Current;
        if (!current.IsActive)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.NoSubscription,
                CanRun = false,
                ShowPaywall = true,
                SubscribeButtonLabel = "Оформить подписку"
            };
        }

        // Usage is null when no usage data is loaded or no item matches the key; the result is
        // then "included" with null Used and Limit.
        var usage = _state.Usage?.Items.FirstOrDefault(i =>
            string.Equals(i.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase));

        // A limit of zero or less counts as unlimited: with Limit 10 and Used 10 the feature is
        // blocked, but with Limit 0 it stays runnable and UsageLine is empty.
        if (usage is { Limit: > 0 } && usage.Used >= usage.Limit)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.LimitExhausted,
                CanRun = false,
                ShowLimitExhausted = true,
                BadgeLabel = current.BadgeLabel,
                StatusLine = "Лимит использования подписки исчерпан.",
                UsageLine = $"Использовано {usage.Used} из {usage.Limit}",
                RenewDate = current.CurrentPeriodEnd ?? current.NextBillingAt,
                Used = usage.Used,
                Limit = usage.Limit,
                SubscribeButtonLabel = "Перейти на Student+"
            };
        }

        var usageLine = usage is { Limit: > 0 }
            ? $"Использовано {usage.Used} из {usage.Limit}"
            : string.Empty;

        return new AssistantSubscriptionUiState
        {
            Mode = AssistantSubscriptionUiMode.SubscriptionIncluded,
            CanRun = true,
            ShowIncludedBadge = true,
            BadgeLabel = current.BadgeLabel,
            StatusLine = $"✓ Входит в подписку {current.BadgeLabel}",
            UsageLine = usageLine,
            RenewDate = current.CurrentPeriodEnd ?? current.NextBillingAt,
            Used = usage?.Used,
            Limit = usage?.Limit
        };
    }

    /// <summary>
    /// Turns the server answer into UI state, and only the exact reason
    /// "subscription_limit_reached" picks the limit panel rather than the paywall.
    /// </summary>
    private static AssistantSubscriptionUiState MapAccess(AssistantTaskAccessDto access, string featureKey)
    {
        if (!access.Allowed && access.Reason == "subscription_limit_reached")
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.LimitExhausted,
                CanRun = false,
                ShowLimitExhausted = true,
                BadgeLabel = access.PlanLabel ?? string.Empty,
                StatusLine = "Лимит использования подписки исчерпан.",
                UsageLine = access.Limit is not null && access.Used is not null
                    ? $"Использовано {access.Used} из {access.Limit}"
                    : string.Empty,
                RenewDate = access.RenewDate,
                SubscribeButtonLabel = "Перейти на Student+",
                Used = access.Used,
                Limit = access.Limit
            };
        }

        if (!access.Allowed)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.NoSubscription,
                CanRun = false,
                ShowPaywall = true,
                SubscribeButtonLabel = "Оформить подписку",
                RenewDate = access.RenewDate
            };
        }

        // Used and Limit together win; for example Used 3 and Limit 20 give "Использовано 3 из
        // 20", and RemainingQuota is shown only when either is null.
        var usageLine = access.Limit is not null && access.Used is not null
            ? $"Использовано {access.Used} из {access.Limit}"
            : access.RemainingQuota is not null
                ? $"Осталось запросов в этом месяце: {access.RemainingQuota}"
                : string.Empty;

        return new AssistantSubscriptionUiState
        {
            Mode = AssistantSubscriptionUiMode.SubscriptionIncluded,
            CanRun = true,
            ShowIncludedBadge = true,
            BadgeLabel = access.PlanLabel ?? string.Empty,
            StatusLine = string.IsNullOrWhiteSpace(access.PlanLabel)
                ? "✓ Входит в подписку"
                : $"✓ Входит в подписку {access.PlanLabel}",
            UsageLine = usageLine,
            RenewDate = access.RenewDate,
            Used = access.Used,
            Limit = access.Limit
        };
    }

    private static AssistantSubscriptionUiState LegacyState() => new()
    {
        Mode = AssistantSubscriptionUiMode.LegacyBilling,
        CanRun = true
    };

    /// <summary>
    /// Returns true only for the nine listed keys, and taskType is None for any other key.
    /// </summary>
    private static bool TryMapFeatureKey(string featureKey, out AssistantTaskType taskType)
    {
        taskType = featureKey switch
        {
            "DocumentAnalysis" => AssistantTaskType.DocumentAnalysis,
            "DefensePrep" => AssistantTaskType.DefensePrep,
            "Practice" => AssistantTaskType.Practice,
            "Exam" => AssistantTaskType.Exam,
            "Resume" => AssistantTaskType.Resume,
            "Interview" => AssistantTaskType.Interview,
            "Presentation" => AssistantTaskType.Presentation,
            "KnowledgeBase" => AssistantTaskType.KnowledgeBase,
            "Mentor" => AssistantTaskType.Mentor,
            _ => AssistantTaskType.None
        };

        return featureKey is "DocumentAnalysis" or "DefensePrep" or "Practice" or "Exam" or "Resume"
            or "Mentor" or "Interview" or "Presentation" or "KnowledgeBase";
    }

    private void RaiseAccessChanged()
    {
        // Goes through UiThread.BeginInvoke instead of raising the event directly, because callers
        // include the background continuation after ConfigureAwait(false).
        UiThread.BeginInvoke(() => AccessChanged?.Invoke(this, EventArgs.Empty));
    }
}

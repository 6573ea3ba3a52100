namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// What an assistant entry point shows for the current subscription:
/// badge, status and usage lines, and whether a session may start.
/// </summary>
public sealed class AssistantSubscriptionUiState
{
    /// <summary>
    /// All properties are init-only, so a new state object is built for each change rather than
    /// edited in place. No code here ties Mode to CanRun, ShowPaywall or the badge flags, so
    /// whoever builds the state must set them consistently.
    /// </summary>
    public AssistantSubscriptionUiMode Mode { get; init; }

    /// <summary>
    /// Whether a session may start.
    /// </summary>
    public bool CanRun { get; init; }

    /// <summary>
    /// Whether the paywall is shown.
    /// </summary>
    public bool ShowPaywall { get; init; }

    /// <summary>
    /// Badge text.
    /// </summary>
    public string BadgeLabel { get; init; } = string.Empty;

    /// <summary>
    /// The status line.
    /// </summary>
    public string StatusLine { get; init; } = string.Empty;

    /// <summary>
    /// The usage line.
    /// </summary>
    public string UsageLine { get; init; } = string.Empty;

    /// <summary>
    /// Subscribe button text; defaults to "Оформить подписку".
    /// </summary>
    public string SubscribeButtonLabel { get; init; } = "Оформить подписку";

    /// <summary>
    /// Whether the "included in subscription" badge is shown.
    /// </summary>
    public bool ShowIncludedBadge { get; init; }

    /// <summary>
    /// Whether the plan limit is exhausted.
    /// </summary>
    public bool ShowLimitExhausted { get; init; }

    /// <summary>Used for line, when applicable.</summary>
    public int? Used { get; init; }

    /// <summary>Limit for the line, when applicable.</summary>
    public int? Limit { get; init; }

    /// <summary>Renewal date/time, when applicable.</summary>
    public DateTime? RenewDate { get; init; }
}

/*
 * Holds product-level analytics event names and the settings keys named after one-time milestones.
 */
namespace ZENVEVAN.Core;

public static class ProductAnalyticsEvents
{
    /// <summary>
    /// Install and FirstLaunch are separate names, so an install and the first start of the app
    /// count as two events.
    /// </summary>
    public const string Install = "install";
    public const string FirstLaunch = "first_launch";
    public const string Registration = "registration";
    public const string Login = "login";
    public const string FirstGeneration = "first_generation";
    public const string FailedGeneration = "failed_generation";
    public const string PaymentStarted = "payment_started";
    public const string PaymentSuccess = "payment_success";
    /// <summary>
    /// Separate from PaymentSuccess, giving repeat purchases their own event name.
    /// </summary>
    public const string RepeatPurchase = "repeat_purchase";
    public const string ExportDocx = "export_docx";
    public const string ExportPdf = "export_pdf";
    public const string ExportMarkdown = "export_markdown";
    public const string UpdateInstalled = "update_installed";
    public const string RetentionPing = "retention_ping";
    public const string LandingView = "landing_view";
    public const string LandingDownloadClick = "landing_download_click";
    public const string LandingLeadDownload = "landing_lead_download";
    public const string CampaignChoice = "campaign_choice";
    public const string CampaignLanding = "campaign_landing";
    public const string ReferralApplied = "referral_applied";
    public const string PromoApplied = "promo_applied";

    /// <summary>
    /// Subscription lifecycle names, from viewing the offer through cancellation, expiry and
    /// hitting the limit.
    /// </summary>
    public const string SubscriptionViewed = "subscription_viewed";
    public const string SubscriptionStarted = "subscription_started";
    public const string SubscriptionRenewed = "subscription_renewed";
    public const string SubscriptionCancelled = "subscription_cancelled";
    public const string SubscriptionExpired = "subscription_expired";
    public const string SubscriptionLimitReached = "subscription_limit_reached";
    /// <summary>
    /// Carries the assistant_ prefix used by AssistantAnalyticsEvents yet lives here, so a search
    /// of that class alone misses it.
    /// </summary>
    public const string AssistantBlockedBySubscription = "assistant_blocked_by_subscription";
}

/// <summary>
/// Four keys share the colon-separated Analytics: prefix, while the two HasSeen keys have no
/// prefix.
/// </summary>
public static class ProductAnalyticsSettingsKeys
{
    /// <summary>
    /// TrackedFirstLaunch and TrackedInstall share their stems with the FirstLaunch and Install
    /// events.
    /// </summary>
    public const string TrackedFirstLaunch = "Analytics:TrackedFirstLaunch";
    public const string TrackedInstall = "Analytics:TrackedInstall";
    public const string HasCompletedGeneration = "Analytics:HasCompletedGeneration";
    public const string HasCompletedPurchase = "Analytics:HasCompletedPurchase";
    public const string HasSeenOnboarding = "HasSeenOnboarding";
    public const string HasSeenCampaignChoice = "HasSeenCampaignChoice";
}

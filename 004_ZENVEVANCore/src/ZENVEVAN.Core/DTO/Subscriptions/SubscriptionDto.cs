/*
 * Describes subscription plans and a user's standing: catalog entries with features and monthly
 * limits, the current subscription, and per-feature usage within a period. It also covers purchase
 * and cancel results, transaction history, and access checks for assistant tasks. Plan and status
 * strings default to the free plan and a "none" status, so an unset object reads as having no paid
 * plan. Access and quota types keep Used, Limit and Remaining nullable, so a quota can be left
 * unset instead of being reported as zero.
 */
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.DTO.Subscriptions;

public sealed class AssistantTaskAccessDto
{
    public bool Allowed { get; set; }
    /// <summary>
    /// Reason defaults to "none" here but to an empty string in SubscriptionAccessCheckDto, so
    /// consumers comparing reasons see different defaults for the two types.
    /// </summary>
    public string Reason { get; set; } = "none";
    public string? PlanLabel { get; set; }
    public int? Used { get; set; }
    public int? Limit { get; set; }
    public int? RemainingQuota { get; set; }
    public DateTime? RenewDate { get; set; }
    public bool IsExpired { get; set; }
}

public sealed class AssistantTaskAccessRequestDto
{
    public AssistantTaskType TaskType { get; set; }
}

public sealed class SubscriptionPlanDto
{
    public string PlanId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string BadgeLabel { get; set; } = string.Empty;
    /// <summary>
    /// PriceRub is a decimal, which keeps ruble amounts exact instead of subject to binary
    /// floating-point rounding.
    /// </summary>
    public decimal PriceRub { get; set; }
    public int MonthlyBonusBallots { get; set; }
    /// <summary>
    /// The collection expressions give empty lists by default, so an unset plan serializes with no
    /// features or highlights.
    /// </summary>
    public IReadOnlyList<SubscriptionPlanFeatureDto> Features { get; set; } = [];
    public IReadOnlyList<string> Highlights { get; set; } = [];
}

public sealed class CurrentSubscriptionDto
{
    public bool SubscriptionsEnabled { get; set; }
    public bool AssistantRequireSubscription { get; set; }
    public string PlanId { get; set; } = "free";
    public string DisplayName { get; set; } = "Free";
    public string BadgeLabel { get; set; } = "Free";
    public string Status { get; set; } = "none";
    public DateTime? CurrentPeriodStart { get; set; }
    public DateTime? CurrentPeriodEnd { get; set; }
    public DateTime? NextBillingAt { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public bool IsActive { get; set; }
}

public sealed class SubscriptionUsageResponseDto
{
    public string PlanId { get; set; } = "free";
    public string DisplayName { get; set; } = "Free";
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public IReadOnlyList<SubscriptionUsageItemDto> Items { get; set; } = [];
}

public sealed class SubscriptionPurchaseRequestDto
{
    public string PlanId { get; set; } = string.Empty;
    /// <summary>
    /// ClientRequestId is optional, and this class does not check it.
    /// </summary>
    public string? ClientRequestId { get; set; }
}

public sealed class SubscriptionPurchaseResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// PaymentUrl and both payment ids are nullable, so a failed purchase can return none of them.
    /// </summary>
    public string? PaymentUrl { get; set; }
    public string? InternalPaymentId { get; set; }
    public string? YooKassaPaymentId { get; set; }
}

public sealed class SubscriptionCancelResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? AccessUntil { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
}

public sealed class SubscriptionTransactionDto
{
    public long Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string? PreviousPlanId { get; set; }
    public string Details { get; set; } = string.Empty;
    /// <summary>
    /// AmountRub is nullable, so a transaction can have no amount, while BallotsGranted reads 0
    /// when unset.
    /// </summary>
    public decimal? AmountRub { get; set; }
    public int BallotsGranted { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class SubscriptionRefreshResponseDto
{
    /// <summary>
    /// Current and Usage start as new instances, so a freshly built refresh response holds both
    /// parts with their free-plan defaults.
    /// </summary>
    public CurrentSubscriptionDto Current { get; set; } = new();
    public SubscriptionUsageResponseDto Usage { get; set; } = new();
}

public sealed class SubscriptionAccessCheckDto
{
    public bool Allowed { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? RequiredPlanLabel { get; set; }
    public string? FeatureKey { get; set; }
    public int? Used { get; set; }
    public int? Limit { get; set; }
}

public sealed class SubscriptionUsageItemDto
{
    public string FeatureKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int Used { get; set; }
    /// <summary>
    /// Limit is a non-nullable int here, unlike the nullable limits on the access and quota DTOs.
    /// </summary>
    public int Limit { get; set; }
}

public sealed class SubscriptionPlanFeatureDto
{
    public string DisplayName { get; set; } = string.Empty;
    public int MonthlyLimit { get; set; }
}

/// <summary>Доступность и остаток квоты одной функции ассистента (feature key).</summary>
public sealed class AssistantFeatureQuotaDto
{
    public string FeatureKey { get; set; } = string.Empty;
    /// <summary>
    /// Enabled defaults to true, unlike the Allowed flags in this file, which start false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int Used { get; set; }
    public int? Limit { get; set; }
    public int? Remaining { get; set; }
    public DateTime? RenewDate { get; set; }
}

using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Text.Json;
using ZENVEVAN.Core.Models.Subscriptions;
using ZENVEVAN.Core.Options;

namespace ZENVEVAN.Core.Subscriptions;

/// <summary>
/// Paid-order term snapshots. Price and quota follow the stored snapshot of
/// the purchased plan.
/// </summary>
public static class SubscriptionPeriodPolicy
{
    public static string Snapshot(SubscriptionPlanOptions plan) =>
        JsonSerializer.Serialize(plan);

    public static SubscriptionPlanOptions? Resolve(UserSubscription sub, SubscriptionOptions options) =>
        Resolve(sub.PlanId, sub.PeriodPolicyJson, options);

    /// <summary>
    /// Returns null when the plan is no longer configured, even if a snapshot exists. A blank
    /// snapshot yields the current plan.
    /// </summary>
    public static SubscriptionPlanOptions? Resolve(string planId, string? snapshot, SubscriptionOptions options)
    {
        var current = options.FindPlan(planId);
        if (current is null) return null;
        if (string.IsNullOrWhiteSpace(snapshot)) return current;

        // A JSON "null" snapshot or one that fails validation throws. It must name the same plan,
        // have no negative price or bonus, and hold at most 32 limits, each from 0 to 100,000.
        var stored = JsonSerializer.Deserialize<SubscriptionPlanOptions>(snapshot)
            ?? throw new InvalidDataException("invalid_subscription_policy");
        if (!string.Equals(stored.PlanId, planId, StringComparison.OrdinalIgnoreCase)
            || stored.PriceRub < 0m
            || stored.MonthlyBonusBallots < 0
            || stored.Limits.Count > 32
            || stored.Limits.Any(x => x.Value is < 0 or > 100_000))
            throw new InvalidDataException("invalid_subscription_policy");

        // The dictionary is rebuilt so that limit keys are looked up case-insensitively.
        stored.Limits = new Dictionary<string, int>(
            stored.Limits,
            StringComparer.OrdinalIgnoreCase);
        // Preserve the stored commercial terms, but model routing and cost
        // envelope revisions of the current plan take effect immediately.
        stored.ModelId = current.ModelId;
        stored.AiCostEnvelopeRub = current.AiCostEnvelopeRub;
        stored.ExamMaxAiCalls = current.ExamMaxAiCalls;
        return stored;
    }

    /// <summary>
    /// A larger limit of the existing subscription becomes the new snapshot floor.
    /// </summary>
    public static string ExtendedSnapshot(
        UserSubscription existing,
        SubscriptionPlanOptions purchased,
        SubscriptionOptions options)
    {
        // The JSON round trip makes a copy, so updating limits below does not change the purchased
        // plan options.
        var result = JsonSerializer.Deserialize<SubscriptionPlanOptions>(Snapshot(purchased))!;
        var current = Resolve(existing, options);
        // Example: an existing limit of 50 and a purchased limit of 30 give 50. Keys found only in
        // the existing snapshot are added. A corrupt existing snapshot throws here.
        if (current is not null)
            foreach (var (key, limit) in current.Limits)
                result.Limits[key] = Math.Max(result.GetLimit(key), limit);
        return Snapshot(result);
    }
}

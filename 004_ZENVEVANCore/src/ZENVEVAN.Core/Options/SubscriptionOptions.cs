/*
 * Monthly subscription settings with two built-in plans, each carrying a price, bonus ballots, a
 * badge and per-feature limits. Callers list plans through EnabledPlans or look one up through
 * FindPlan, which searches only enabled plans. They then read feature quotas through GetLimit on
 * the chosen plan. The billing, grace and renewal-retry periods are plain day counts with no
 * checks here.
 */
using System.Collections.Generic;

namespace ZENVEVAN.Core.Options;

/// <summary>Тарифы ежемесячной подписки и лимиты функций ассистента.</summary>
public sealed class SubscriptionOptions
{
    public const string SectionName = "Subscriptions";

    public bool Enabled { get; set; } = true;

    public bool AssistantRequireSubscription { get; set; } = true;

    public int BillingPeriodDays { get; set; } = 30;

    public int GracePeriodDays { get; set; } = 3;

    public int RenewalRetryDays { get; set; } = 3;

    /// <summary>
    /// Default plan values. Keys in this Limits dictionary compare case-insensitively, so "mentor"
    /// finds the "Mentor" entry.
    /// </summary>
    public SubscriptionPlanOptions Student { get; set; } = new()
    {
        Enabled = true,
        PlanId = "student",
        DisplayName = "Student",
        PriceRub = 299m,
        MonthlyBonusBallots = 10,
        BadgeLabel = "Student",
        Limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Mentor"] = 150,
            ["DocumentAnalysis"] = 35,
            ["DefensePrep"] = 20,
            ["Practice"] = 18,
            ["Exam"] = 25,
            ["Resume"] = 12,
            ["Interview"] = 18,
            ["Presentation"] = 12,
            ["KnowledgeBase"] = 25,
        },
    };

    public SubscriptionPlanOptions StudentPlus { get; set; } = new()
    {
        Enabled = true,
        PlanId = "student_plus",
        DisplayName = "Student+",
        PriceRub = 499m,
        MonthlyBonusBallots = 20,
        BadgeLabel = "Student+",
        Limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Mentor"] = 400,
            ["DocumentAnalysis"] = 100,
            ["DefensePrep"] = 50,
            ["Practice"] = 45,
            ["Exam"] = 70,
            ["Resume"] = 35,
            ["Interview"] = 50,
            ["Presentation"] = 35,
            ["KnowledgeBase"] = 70,
        },
    };

    /// <summary>
    /// Yields Student before StudentPlus and skips any plan whose Enabled is false; with both
    /// disabled, the sequence is empty.
    /// </summary>
    public IEnumerable<SubscriptionPlanOptions> EnabledPlans()
    {
        if (Student.Enabled)
        {
            yield return Student;
        }

        if (StudentPlus.Enabled)
        {
            yield return StudentPlus;
        }
    }

    /// <summary>
    /// Returns null for a null, empty or whitespace id, and for the id of a disabled plan.
    /// </summary>
    public SubscriptionPlanOptions? FindPlan(string? planId)
    {
        if (string.IsNullOrWhiteSpace(planId))
        {
            return null;
        }

        foreach (var plan in EnabledPlans())
        {
            // Trims the id and ignores case, so " STUDENT " matches "student"; the first enabled
            // plan in EnabledPlans order wins.
            if (string.Equals(plan.PlanId, planId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return plan;
            }
        }

        return null;
    }
}

public sealed class SubscriptionPlanOptions
{
    public bool Enabled { get; set; } = true;

    public string PlanId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public decimal PriceRub { get; set; }

    public int MonthlyBonusBallots { get; set; }

    public string BadgeLabel { get; set; } = string.Empty;

    /// <summary>
    /// Created with a case-insensitive comparer, so feature keys match regardless of case.
    /// </summary>
    public Dictionary<string, int> Limits { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Модель ИИ, на которую маршрутизируются запросы плана.</summary>
    public string ModelId { get; set; } = string.Empty;

    /// <summary>Предельные расходы на ИИ за период, руб.</summary>
    public decimal AiCostEnvelopeRub { get; set; }

    /// <summary>Максимум обращений к ИИ на один экзаменационный пакет.</summary>
    public int ExamMaxAiCalls { get; set; }

    /// <summary>
    /// A missing feature key yields 0 and a negative limit is raised to 0, so -5 gives 0 while 35
    /// stays 35.
    /// </summary>
    public int GetLimit(string featureKey)
    {
        if (!Limits.TryGetValue(featureKey, out var limit))
        {
            return 0;
        }

        return Math.Max(0, limit);
    }
}

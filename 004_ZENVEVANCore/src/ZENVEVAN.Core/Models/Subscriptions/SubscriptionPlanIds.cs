/*
 * Holds the string ids of the plans (free, student and student_plus) as const values, which are
 * compiled into referencing code.
 */
namespace ZENVEVAN.Core.Models.Subscriptions;

/// <summary>Идентификаторы тарифов подписки.</summary>
public static class SubscriptionPlanIds
{
    public const string Free = "free";
    public const string Student = "student";
    public const string StudentPlus = "student_plus";
}

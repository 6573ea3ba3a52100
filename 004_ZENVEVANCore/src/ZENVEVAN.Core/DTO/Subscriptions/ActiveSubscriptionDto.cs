/*
 * Describes the user's current subscription. The defaults describe having none: inactive, free
 * plan name and labels, status none, and no dates.
 */
namespace ZENVEVAN.Core.DTO.Subscriptions;

public sealed class ActiveSubscriptionDto
{
    public bool IsActive { get; set; }
    public string PlanType { get; set; } = "free";
    public string DisplayName { get; set; } = "Free";
    public string BadgeLabel { get; set; } = "Free";
    public string Status { get; set; } = "none";
    public DateTime? RenewDate { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public bool IsExpired { get; set; }
}

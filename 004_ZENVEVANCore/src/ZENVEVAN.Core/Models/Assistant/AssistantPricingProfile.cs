/*
 * Holds, for one assistant task type, the base and maximum ballot counts, an input-token
 * multiplier defaulting to 1.0, and an active flag.
 */
namespace ZENVEVAN.Core.Models.Assistant;

/// <summary>
/// Per-task-type ballot calculation parameters.
/// </summary>
public sealed class AssistantPricingProfile
{
    public AssistantTaskType TaskType { get; set; }
    public int BaseBallots { get; set; }
    public int MaxBallots { get; set; }
    public decimal InputTokenMultiplier { get; set; } = 1.0m;
    public bool IsActive { get; set; } = true;
}

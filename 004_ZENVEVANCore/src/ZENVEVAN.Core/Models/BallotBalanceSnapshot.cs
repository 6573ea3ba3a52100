/*
 * Ballot counts that are set at creation and cannot change afterwards.
 */
namespace ZENVEVAN.Core.Models;

public sealed class BallotBalanceSnapshot
{
    public int Available { get; init; }
    public int Reserved { get; init; }
    /// <summary>
    /// Computed on each read, so 30 available and 10 reserved give 40.
    /// </summary>
    public int Total => Available + Reserved;
}

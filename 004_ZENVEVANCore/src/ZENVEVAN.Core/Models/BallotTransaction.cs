namespace ZENVEVAN.Core.Models;

/// <summary>Операция по балансу баллов (положительная — начисление, отрицательная — списание).</summary>
public class BallotTransaction
{
    public long Id { get; set; }
    public int Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

/*
 * Immutable records describe example point ranges for usage scenarios and purchasable ballot
 * packages with a ruble price, and a mutable summary groups both lists with a pricing version
 * string and a Russian disclaimer shown alongside them.
 */
namespace ZENVEVAN.Core.DTO;

public sealed record BalanceUsageExample(string Label, int MinPoints, int MaxPoints, string Scenario);

public sealed record BalancePackageUsage(string Title, int Ballots, decimal PriceRub, string UsageHint);

/// <summary>Guidance on how ballots are spent.</summary>
public sealed class BalanceUsageSummary
{
    public string PricingVersion { get; set; } = "";

    public string Disclaimer { get; set; } =
        "Точная стоимость зависит от объёма и уровня; перед запуском запросите оценку.";

    public IReadOnlyList<BalanceUsageExample> Examples { get; set; } = Array.Empty<BalanceUsageExample>();

    public IReadOnlyList<BalancePackageUsage> Packages { get; set; } = Array.Empty<BalancePackageUsage>();
}

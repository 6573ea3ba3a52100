/*
 * Ballot pricing settings: an on/off flag, a cost per generation (10 by default) and the packages
 * offered for purchase.
 */
namespace ZENVEVAN.Core.Models;

public class BallotSystemOptions
{
    public bool Enabled { get; set; }
    public int CostPerGeneration { get; set; } = 10;
    public List<BallotPurchasePackage> PurchasePackages { get; set; } = [];
}

public class BallotPurchasePackage
{
    public int Ballots { get; set; }
    public decimal PriceRub { get; set; }
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Alias over Ballots, so both names read and write the same value.
    /// </summary>
    public int BallotAmount
    {
        get => Ballots;
        set => Ballots = value;
    }

    /// <summary>
    /// Alias over PriceRub, so either key sets the price.
    /// </summary>
    public decimal Price
    {
        get => PriceRub;
        set => PriceRub = value;
    }
}

/*
 * Price is ballots × 10 − 1, so 3 ballots cost 29; counts below 1 throw.
 */
namespace ZENVEVAN.Core.Security;

public static class BallotPurchasePricing
{
    public static decimal PriceRub(int ballots)
    {
        if (ballots < 1)
            throw new ArgumentOutOfRangeException(nameof(ballots));

        return ballots * 10m - 1m;
    }
}

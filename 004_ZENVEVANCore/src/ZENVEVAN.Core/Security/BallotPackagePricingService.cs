/*
 * Checks a ballot purchase against the configured packages. Both the ballot count and the ruble
 * amount must be positive, the package list must be non-empty, and one package must match both
 * values exactly; otherwise the out message names the check that failed.
 */
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Options;

namespace ZENVEVAN.Core.Security;

public sealed class BallotPackagePricingService : IBallotPackagePricingService
{
    private readonly BallotSystemOptions _options;

    public BallotPackagePricingService(IOptions<BallotSystemOptions> options)
    {
        _options = options.Value;
    }

    public bool TryValidatePurchase(int ballots, decimal amountRub, out string? errorMessage)
    {
        errorMessage = null;
        if (ballots <= 0 || amountRub <= 0)
        {
            errorMessage = "Количество баллов и сумма должны быть больше нуля.";
            return false;
        }

        var packages = _options.PurchasePackages;
        if (packages == null || packages.Count == 0)
        {
            errorMessage = "Пакеты покупки не настроены на сервере.";
            return false;
        }

        // Decimal equality ignores scale, so an amount of 499.00 matches a configured price of
        // 499.
        var match = packages.Any(p => p.Ballots == ballots && p.PriceRub == amountRub);
        if (!match)
        {
            errorMessage = "Недопустимая комбинация пакета и суммы. Обновите приложение или выберите другой пакет.";
            return false;
        }

        return true;
    }
}

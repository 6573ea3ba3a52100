namespace ZENVEVAN.Core.Security;

/// <summary>Проверка пакетного предложения «N баллотов за сумму в ₽».</summary>
public interface IBallotPackagePricingService
{
    /// <summary>
    /// Try pattern: a bool result, with errorMessage as a nullable out value.
    /// </summary>
    bool TryValidatePurchase(int ballots, decimal amountRub, out string? errorMessage);
}

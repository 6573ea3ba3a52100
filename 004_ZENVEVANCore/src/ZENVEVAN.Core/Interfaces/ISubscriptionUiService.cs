using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Plans can be bought by object or by id; both overloads report the outcome as a bool. Consent is
/// a separate call before payment.
/// </summary>
public interface ISubscriptionUiService
{
    Task<bool> PurchasePlanAsync(SubscriptionPlanDto plan, CancellationToken cancellationToken = default);
    /// <summary>
    /// Покупка тарифа по его идентификатору.
    /// </summary>
    Task<bool> PurchasePlanAsync(string planId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Диалог оплаты тарифов.
    /// </summary>
    Task<bool> ShowPurchaseDialogAsync(string? preferredPlanId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет принятие условий перед оплатой. Возвращает <c>true</c>, если согласие оформлено.
    /// </summary>
    Task<bool> EnsureLegalConsentBeforePaymentAsync(CancellationToken cancellationToken = default);
}

/*
 * Defines the payment shapes: the request that starts a payment, the result returned to the
 * caller, a status snapshot, a history row and the full details of one payment. Purpose defaults
 * to ballot_purchase in both the request and the details. The nullable plan and payment-method
 * fields stay null unless set.
 */
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.DTO;

public class PaymentRequest
{
    public string UserId { get; set; } = string.Empty;
    public decimal AmountRub { get; set; }
    public int BallotsToBuy { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? SubscriptionPlanId { get; set; }
    public bool SavePaymentMethod { get; set; }
    /// <summary>
    /// Empty by default; nothing in this type generates a key.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public string InternalPaymentId { get; set; } = string.Empty;
    public string Purpose { get; set; } = "ballot_purchase";
}

public class PaymentResult
{
    /// <summary>
    /// Explicit JSON names fix the wire keys of PaymentResult to camelCase whatever naming policy
    /// the serializer uses, so clients see stable names.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("paymentId")]
    public string PaymentId { get; set; } = string.Empty;

    [JsonPropertyName("paymentUrl")]
    public string PaymentUrl { get; set; } = string.Empty;

    [JsonPropertyName("internalPaymentId")]
    public string InternalPaymentId { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public PaymentStatus Status { get; set; }

    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; } = string.Empty;
}

public class PaymentStatusResponse
{
    public string PaymentId { get; set; } = string.Empty;
    public PaymentStatus Status { get; set; }
    public int Ballots { get; set; }
    public decimal AmountRub { get; set; }
    /// <summary>
    /// The type records paid and credited states separately, so PaidAt can be set while Credited is
    /// still false.
    /// </summary>
    public bool Credited { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? CreditedAt { get; set; }
}

public class PaymentHistoryItem
{
    public Guid Id { get; set; }
    public string PaymentId { get; set; } = string.Empty;
    public PaymentStatus Status { get; set; }
    public int Ballots { get; set; }
    public decimal AmountRub { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? CreditedAt { get; set; }
}

public class PaymentDetails
{
    public string PaymentId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public PaymentStatus Status { get; set; }
    public int Ballots { get; set; }
    /// <summary>
    /// Named PaidAmountRub here, unlike AmountRub in the other payment types.
    /// </summary>
    public decimal PaidAmountRub { get; set; }
    public string? SubscriptionPlanId { get; set; }
    public string? PaymentMethodId { get; set; }
    public string Purpose { get; set; } = "ballot_purchase";
}

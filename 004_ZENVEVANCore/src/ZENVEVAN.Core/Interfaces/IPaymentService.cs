/*
 * Creates a one-off or a recurring payment from a PaymentRequest, checks status or fetches details
 * by paymentId, or finds details by a separate internal payment id.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

public interface IPaymentService
{
    Task<PaymentResult> CreatePaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recurring creation also needs paymentMethodId next to the request.
    /// </summary>
    Task<PaymentResult> CreateRecurringPaymentAsync(PaymentRequest request, string paymentMethodId, CancellationToken cancellationToken = default);
    Task<PaymentStatus> CheckPaymentStatusAsync(string paymentId, CancellationToken cancellationToken = default);
    Task<PaymentDetails> GetPaymentDetailsAsync(string paymentId, CancellationToken cancellationToken = default);
    Task<PaymentDetails> FindPaymentByInternalIdAsync(string internalPaymentId, CancellationToken cancellationToken = default);
}

/*
 * Client for /api/payments. Creation posts the request, and the three lookups share one private
 * GetAsync helper that runs the error check before deserializing the body. Recurring charges are
 * refused locally with NotSupportedException, without any request. Ids are URL-escaped before they
 * go into the path.
 */
using System.Net.Http.Json;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Платежи на сервере (/api/payments): сервер создаёт платёж и ссылку на форму оплаты
/// и один решает, оплачен ли он; клиент только спрашивает статус.
/// </summary>
public sealed class ApiPaymentService : IPaymentService
{
    private readonly HttpClient _httpClient;

    public ApiPaymentService(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<PaymentResult> CreatePaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/payments", request, cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        // A JSON null body throws InvalidDataException, so a returned PaymentResult is never null.
        return await response.Content.ReadFromJsonAsync<PaymentResult>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("payment_response_empty");
    }

    // Повторные списания по сохранённому способу оплаты проводит только сервер (продление подписки).
    public Task<PaymentResult> CreateRecurringPaymentAsync(PaymentRequest request, string paymentMethodId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("recurring_payment_server_only");

    /// <summary>
    /// Uri.EscapeDataString keeps an id containing '/', '?' or spaces inside one path segment; for
    /// example, "a/b" becomes "a%2Fb". A null id throws ArgumentNullException before any request.
    /// </summary>
    public Task<PaymentStatus> CheckPaymentStatusAsync(string paymentId, CancellationToken cancellationToken = default) =>
        GetAsync<PaymentStatus>($"/api/payments/{Uri.EscapeDataString(paymentId)}/status", cancellationToken);

    public Task<PaymentDetails> GetPaymentDetailsAsync(string paymentId, CancellationToken cancellationToken = default) =>
        GetAsync<PaymentDetails>($"/api/payments/{Uri.EscapeDataString(paymentId)}", cancellationToken);

    /// <summary>
    /// Uses the by-internal route with the escaped internalPaymentId and returns the same
    /// PaymentDetails shape as GetPaymentDetailsAsync.
    /// </summary>
    public Task<PaymentDetails> FindPaymentByInternalIdAsync(string internalPaymentId, CancellationToken cancellationToken = default) =>
        GetAsync<PaymentDetails>($"/api/payments/by-internal/{Uri.EscapeDataString(internalPaymentId)}", cancellationToken);

    /// <summary>
    /// Non-success responses go to the error check before the body is read. A JSON null body
    /// becomes InvalidDataException with the same message as in creation.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("payment_response_empty");
    }
}

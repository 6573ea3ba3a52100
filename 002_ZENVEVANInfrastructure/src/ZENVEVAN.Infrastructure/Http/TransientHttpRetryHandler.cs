/*
 * Delegating handler that resends a request after a transient failure, but only for GET, HEAD,
 * OPTIONS and TRACE. Each attempt sends a fresh copy of the request. Retryable status codes,
 * HttpRequestException and timeouts not caused by the caller's token lead to a retry after an
 * exponential delay. Any other outcome, or the outcome of the last attempt, is returned or thrown
 * as is.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Http;

public sealed class TransientHttpRetryHandler : DelegatingHandler
{
    private static readonly HttpStatusCode[] RetryableStatuses =
    {
        HttpStatusCode.RequestTimeout,
        HttpStatusCode.TooManyRequests,
        HttpStatusCode.InternalServerError,
        HttpStatusCode.BadGateway,
        HttpStatusCode.ServiceUnavailable,
        HttpStatusCode.GatewayTimeout
    };

    private readonly ILogger<TransientHttpRetryHandler> _logger;
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseDelay;

    public TransientHttpRetryHandler(
        ILogger<TransientHttpRetryHandler> logger,
        int maxAttempts = 3,
        int baseDelayMs = 500)
    {
        _logger = logger;
        // Guarantees at least one attempt and a base delay of at least 100 ms, whatever arguments
        // are passed.
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseDelay = TimeSpan.FromMilliseconds(Math.Max(100, baseDelayMs));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage? response = null;

        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            // An HttpRequestMessage cannot be sent twice, so each attempt gets its own clone. The
            // previous attempt's response is disposed only here, once it is about to be replaced.
            using var attemptRequest = await CloneRequestAsync(request, cancellationToken).ConfigureAwait(false);
            response?.Dispose();

            try
            {
                response = await base.SendAsync(attemptRequest, cancellationToken).ConfigureAwait(false);
                // On the final attempt even a retryable status is handed back to the caller rather
                // than retried.
                if (response.IsSuccessStatusCode || !IsRetryable(request.Method, response.StatusCode) || attempt == _maxAttempts)
                    return response;

                _logger.LogWarning(
                    "HTTP {Method} {Uri} returned {StatusCode}; retry {Attempt}/{Max}",
                    request.Method, request.RequestUri, (int)response.StatusCode, attempt, _maxAttempts);
            }
            catch (HttpRequestException ex) when (attempt < _maxAttempts && IsIdempotentMethod(request.Method))
            {
                _logger.LogWarning(
                    ex,
                    "HTTP {Method} {Uri} failed; retry {Attempt}/{Max}",
                    request.Method, request.RequestUri, attempt, _maxAttempts);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested && attempt < _maxAttempts && IsIdempotentMethod(request.Method))
            {
                _logger.LogWarning(
                    ex,
                    "HTTP {Method} {Uri} timed out; retry {Attempt}/{Max}",
                    request.Method, request.RequestUri, attempt, _maxAttempts);
            }

            // The delay doubles with each attempt: with the default 500 ms base, the waits are 500
            // ms after attempt 1 and 1000 ms after attempt 2. The caller's token also cancels the
            // wait.
            var delay = TimeSpan.FromMilliseconds(_baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        return response ?? throw new InvalidOperationException("HTTP retry handler did not produce a response.");
    }

    private static bool IsRetryable(HttpMethod method, HttpStatusCode statusCode)
    {
        if (!IsIdempotentMethod(method))
            return false;

        return Array.Exists(RetryableStatuses, x => x == statusCode);
    }

    private static bool IsIdempotentMethod(HttpMethod method)
    {
        return method == HttpMethod.Get
               || method == HttpMethod.Head
               || method == HttpMethod.Options
               || method == HttpMethod.Trace;
    }

    /// <summary>
    /// Copies the method, URI, version, version policy, request headers, body bytes and content
    /// headers. The body is read into a byte array again on every attempt.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (request.Content != null)
        {
            var body = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var content = new ByteArrayContent(body);
            foreach (var header in request.Content.Headers)
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);

            // Content-Type скопирован целиком выше: с ним уходит boundary multipart-запросов.
            clone.Content = content;
        }

        return clone;
    }
}

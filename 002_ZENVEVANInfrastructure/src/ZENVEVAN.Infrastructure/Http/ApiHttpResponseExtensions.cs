/*
 * Converts a failed HttpResponseMessage into an HttpRequestException that carries the status code
 * and a short "HTTP {number}: {detail}" message. The detail is an error code parsed from the body,
 * or else the short body itself, or else a reason phrase.
 */
using System.Net;
using System.Text.Json;

namespace ZENVEVAN.Infrastructure.Http;

public static class ApiHttpResponseExtensions
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static async Task EnsureSuccessOrThrowApiErrorAsync(
        this HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var code = TryParseErrorCode(body);
        throw new HttpRequestException(
            BuildMessage(response.StatusCode, code, body),
            null,
            response.StatusCode);
    }

    public static string BuildMessage(HttpStatusCode statusCode, string? code, string? body)
    {
        var codeNum = (int)statusCode;

        if (!string.IsNullOrWhiteSpace(code))
            return $"HTTP {codeNum}: {code}";

        // For example, a 404 whose body is 250 chars of plain text yields no code (it is over 64
        // chars) and fails the 200-char test, so the message becomes "HTTP 404: Not Found".
        if (!string.IsNullOrWhiteSpace(body) && body.Length <= 200)
            return $"HTTP {codeNum}: {body.Trim()}";

        return $"HTTP {codeNum}: {responseReason(statusCode)}";
    }

    private static string responseReason(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.BadRequest => "Bad Request",
        HttpStatusCode.Unauthorized => "Unauthorized",
        HttpStatusCode.Forbidden => "Forbidden",
        HttpStatusCode.NotFound => "Not Found",
        HttpStatusCode.RequestEntityTooLarge => "Payload Too Large",
        HttpStatusCode.ServiceUnavailable => "Service Unavailable",
        HttpStatusCode.GatewayTimeout => "Gateway Timeout",
        _ => statusCode.ToString()
    };

    /// <summary>
    /// A JSON object body yields its Code property, matched case-insensitively. A JSON body without
    /// one, or invalid JSON, falls through and then returns null because it contains '{'. Plain
    /// text of up to 64 chars, such as "quota_exceeded", is taken as the code itself.
    /// </summary>
    public static string? TryParseErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        var trimmed = body.Trim();
        if (trimmed.StartsWith('{'))
        {
            try
            {
                var payload = JsonSerializer.Deserialize<ApiErrorPayload>(trimmed, JsonOptions);
                if (!string.IsNullOrWhiteSpace(payload?.Code))
                    return payload.Code.Trim();
            }
            catch (JsonException)
            {
                // ignore; fall through to plain-text handling below
            }
        }

        return trimmed.Length <= 64 && !trimmed.Contains('{') ? trimmed : null;
    }

    private sealed class ApiErrorPayload
    {
        public string? Code { get; set; }
    }
}

using System.Net.Http.Json;

namespace ZENVEVAN.Infrastructure.Http;

/// <summary>
/// Executes one request using the single idempotency key stored with that exact
/// paid request. Retry loops must send the original payload instance; they must
/// never create a replacement payload for an unknown commitment.
/// </summary>
public static class SubscriptionOperationRequest
{
    // Reference equality identifies the request instance owned by the retry
    // loop. Weak references avoid pinning abandoned entries and also avoid an
    // unbounded live dictionary.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Identity>
        Keys = new();

    public static async Task<HttpResponseMessage> PostSubscriptionOperationAsync<T>(
        this HttpClient http, string uri, T payload, CancellationToken token)
        where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(payload)
        };
        // GetValue creates the key the first time a given payload instance is sent. It returns the
        // same key on every retry with that instance. An equal but separate object gets a new key.
        request.Headers.Add("Idempotency-Key",
            Keys.GetValue(payload, _ => new Identity()).Key);
        // The request is disposed on return. The response belongs to the caller, who must dispose
        // it.
        return await http.SendAsync(request, token).ConfigureAwait(false);
    }

    private sealed class Identity
    {
        public string Key { get; } = Guid.NewGuid().ToString("N");
    }
}

/*
 * Maintains one SignalR connection to the server's user-notifications hub and re-raises its three
 * server messages as .NET events. StartAsync builds and starts the connection with automatic
 * reconnect and a token provider. That provider tries to exchange the access token for a hub token
 * and falls back to the access token itself. StopAsync and disposal stop and drop the connection,
 * so a later StartAsync builds a fresh one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>SignalR-клиент уведомлений пользователя с сервера.</summary>
public sealed class UserNotificationHubClient : IUserNotificationHubClient, IAsyncDisposable, IDisposable
{
    private readonly ApiServerOptions _options;
    private readonly IAuthenticationService _auth;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<UserNotificationHubClient> _logger;
    /// <summary>
    /// Set as soon as the connection is built, and cleared on a failed start or on stop. While it
    /// is non-null, StartAsync does nothing.
    /// </summary>
    private HubConnection? _connection;

    public UserNotificationHubClient(
        ApiServerOptions options,
        IAuthenticationService auth,
        IHttpClientFactory httpClientFactory,
        ILogger<UserNotificationHubClient> logger)
    {
        _options = options;
        _auth = auth;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public event EventHandler? ModerationUpdated;
    public event EventHandler<int>? BallotGranted;
    public event EventHandler<ZENVEVAN.Core.DTO.Scientific.ScientificProcessingProgress>? ScientificProcessingUpdated;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is not null)
            return;

        // The base URL is forced to end in one slash so the relative hub path is appended. Without
        // it, a base ending in /api would lose that segment instead of giving
        // /api/hubs/user-notifications.
        var hubUri = new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/"), "hubs/user-notifications");
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // The provider runs on each connection attempt, fetching a token every time. An
                // empty string is sent when no token is available.
                options.AccessTokenProvider = async () =>
                    await GetHubTokenAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
            })
            .WithAutomaticReconnect()
            .Build();

        _connection.On("moderationUpdated", () => ModerationUpdated?.Invoke(this, EventArgs.Empty));
        // A missing payload is reported as 0 ballots.
        _connection.On<BallotGrantedPayload>("ballotGranted", payload =>
            BallotGranted?.Invoke(this, payload?.Amount ?? 0));
        _connection.On<ZENVEVAN.Core.DTO.Scientific.ScientificProcessingProgress>("scientificProcessingUpdated", progress =>
        {
            // Null progress messages are dropped instead of raised.
            if (progress is not null) ScientificProcessingUpdated?.Invoke(this, progress);
        });

        try
        {
            await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On a failed start, the built connection is disposed and the field is cleared before
            // rethrowing, so the next StartAsync can try again.
            var failed = _connection;
            _connection = null;
            await failed.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        _logger.LogInformation("User notifications hub connected");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is null)
            return;

        await _connection.StopAsync(cancellationToken).ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns null when the user has no access token. On a non-success reply or an empty payload
    /// it returns the access token itself. On any exception it logs and asks the auth service for
    /// the access token again.
    /// </summary>
    private async Task<string?> GetHubTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            var access = await _auth.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(access))
                return null;

            var client = _httpClientFactory.CreateClient("AuthAnonymous");
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/hub-token");
            // The bearer header is set on this single request rather than taken from the named
            // client.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return access;

            var payload = await response.Content.ReadFromJsonAsync<HubTokenResponse>(cancellationToken).ConfigureAwait(false);
            return payload?.Token ?? access;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to obtain hub token; falling back to access token");
            return await _auth.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class HubTokenResponse
    {
        public string Token { get; set; } = string.Empty;
    }

    private sealed class BallotGrantedPayload
    {
        public int Amount { get; set; }
    }
}

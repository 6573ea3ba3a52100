// Stands in for the product's API server (not in the repo): host set-up, Bearer check, SignalR hub and shared helpers.
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace ZenveVan.StandIn.ApiServer;

/// <summary>Entry point for the program (Program.cs) and for tests that start the stand-in in-process.</summary>
public static class StandInServer
{
    /// <summary>Builds the stand-in on 127.0.0.1. <paramref name="port"/> overrides StandIn:Port; 0 picks a free port
    /// (read the bound address from <c>app.Urls</c> after <c>StartAsync</c>).</summary>
    public static WebApplication Build(string[]? args = null, int? port = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        var chosen = port ?? builder.Configuration.GetValue("StandIn:Port", 5080);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(System.Net.IPAddress.Loopback, chosen);
            k.Limits.MaxRequestBodySize = 32 * 1024 * 1024;
        });
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Store>();
        builder.Services.AddSingleton<Notifier>();
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var store = context.RequestServices.GetRequiredService<Store>();
            var path = context.Request.Path.Value ?? "";
            var hub = path.StartsWith("/hubs/", StringComparison.OrdinalIgnoreCase);
            string? token = null;
            var header = context.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = header[7..].Trim();
            if (hub && string.IsNullOrEmpty(token)) token = context.Request.Query["access_token"];
            var user = string.IsNullOrEmpty(token) ? null : store.UserByToken(token, hub);
            if (user is not null)
            {
                context.Items["user"] = user;
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Id)], "StandIn"));
            }
            if (user is null && (hub || (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !IsAnonymous(context.Request.Method, path))))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { code = "unauthorized" });
                return;
            }
            await next();
        });

        app.MapHub<UserNotificationsHub>("/hubs/user-notifications");
        AccountEndpoints.Map(app);
        CatalogEndpoints.Map(app);
        AssistantEndpoints.Map(app);
        LibraryEndpoints.Map(app);
        return app;
    }

    private static readonly string[] AnonymousPrefixes =
    [
        "/api/auth/login", "/api/auth/register", "/api/auth/verify-email", "/api/auth/forgot-password",
        "/api/auth/refresh", "/api/auth/yandex/", "/api/legal/", "/api/suggestions/", "/api/analytics/",
    ];

    private static bool IsAnonymous(string method, string path) =>
        AnonymousPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
        || path.Equals("/api/auth/resend-verification", StringComparison.OrdinalIgnoreCase)
        || (HttpMethods.IsGet(method) && (path.StartsWith("/api/teachers", StringComparison.OrdinalIgnoreCase)
                                          || path.StartsWith("/api/worktypes", StringComparison.OrdinalIgnoreCase)));
}

/// <summary>User notifications: moderationUpdated, ballotGranted {amount}, scientificProcessingUpdated (progress).</summary>
public sealed class UserNotificationsHub : Hub
{
    public override Task OnConnectedAsync()
    {
        if (string.IsNullOrEmpty(Context.UserIdentifier)) Context.Abort();
        return base.OnConnectedAsync();
    }
}

/// <summary>Pushes hub messages to one user's connections.</summary>
public sealed class Notifier(IHubContext<UserNotificationsHub> hub)
{
    public Task ModerationUpdated(string userId) => hub.Clients.User(userId).SendAsync("moderationUpdated");
    public Task BallotGranted(string userId, int amount) => hub.Clients.User(userId).SendAsync("ballotGranted", new { amount });
    public Task Scientific(string userId, object progress) => hub.Clients.User(userId).SendAsync("scientificProcessingUpdated", progress);
}

internal static class Http
{
    public static User Me(this HttpContext c) => (User)c.Items["user"]!;
    public static User? MaybeMe(this HttpContext c) => c.Items["user"] as User;
    public static IResult Error(int status, string code, object? extra = null)
    {
        var body = new Dictionary<string, object?> { ["code"] = code };
        if (extra is not null)
            foreach (var p in extra.GetType().GetProperties()) body[char.ToLowerInvariant(p.Name[0]) + p.Name[1..]] = p.GetValue(extra);
        return Results.Json(body, statusCode: status);
    }
    public static ILogger Log(this HttpContext c) => c.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("StandIn");
    public const string Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public const string Pptx = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
}

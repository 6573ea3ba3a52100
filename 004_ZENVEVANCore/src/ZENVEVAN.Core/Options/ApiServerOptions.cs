/*
 * API base address, an optional login URL that is null unless configured, and a host list.
 */
namespace ZENVEVAN.Core.Options;

public class ApiServerOptions
{
    public string BaseUrl { get; set; } = "https://api.app.example";

    public string? OAuthLoginUrl { get; set; }

    public string[] TrustedHosts { get; set; } = ["api.app.example"];
}

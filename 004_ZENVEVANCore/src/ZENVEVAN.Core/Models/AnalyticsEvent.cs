/*
 * Stored analytics event: name, optional user, anonymous id hash, client time, app version,
 * platform and JSON properties.
 */
namespace ZENVEVAN.Core.Models;

public class AnalyticsEvent
{
    public long Id { get; set; }

    public string EventName { get; set; } = string.Empty;

    public string? UserId { get; set; }

    public string AnonymousIdHash { get; set; } = string.Empty;

    public DateTime OccurredAt { get; set; }

    public string AppVersion { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    /// <summary>
    /// Stamped in UTC when the object is constructed, unlike OccurredAt, which has no default.
    /// </summary>
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

    public string PropertiesJson { get; set; } = "{}";
}

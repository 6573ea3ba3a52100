using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Product analytics events.
/// Events are sent by name with optional string properties.
/// </summary>
public interface IProductAnalyticsService
{
    /// <summary>
    /// Null properties means the event is sent by name only.
    /// </summary>
    Task TrackAsync(string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default);
}

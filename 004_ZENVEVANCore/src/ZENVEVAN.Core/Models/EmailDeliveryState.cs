/*
 * Names nine email delivery states, numbered from zero in declaration order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models;

public enum EmailDeliveryState
{
    Requested,
    Accepted,
    Sent,
    Delivered,
    Delayed,
    Bounced,
    Failed,
    Suppressed,
    Complained
}

/*
 * Explicit values fix each status's number, and Pending, being zero, is the enum's default.
 */
namespace ZENVEVAN.Core.Models;

public enum EmailDeliveryStatus
{
    Pending = 0,
    Sent = 1,
    Failed = 2,
    Bounced = 3,
}

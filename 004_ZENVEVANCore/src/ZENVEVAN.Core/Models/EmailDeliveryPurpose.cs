/*
 * Tells why an email is sent; Unknown is the default zero value.
 */
namespace ZENVEVAN.Core.Models;

public enum EmailDeliveryPurpose
{
    Unknown,
    EmailVerification,
    PasswordReset,
    SecurityNotification
}

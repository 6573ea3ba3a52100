/*
 * Defines the exception raised when a registration's email is not confirmed. It carries the
 * address, a masked form for display, whether a verification message was sent, a resend cooldown
 * and an optional delivery code. A plain result type for account creation follows it.
 */
using System;

namespace ZENVEVAN.Core;

/// <summary>Registration exists but its email address is not confirmed.</summary>
public sealed class EmailVerificationRequiredException : InvalidOperationException
{
    public EmailVerificationRequiredException(
        string email,
        string? maskedEmail = null,
        bool verificationEmailSent = false,
        int resendCooldownSeconds = 60,
        string? deliveryCode = null)
        : base("EMAIL_VERIFICATION_REQUIRED")
    {
        Email = email;
        MaskedEmail = maskedEmail ?? Mask(email);
        VerificationEmailSent = verificationEmailSent;
        // A zero or negative cooldown falls back to 60 seconds, the same default that
        // RegistrationResult uses.
        ResendCooldownSeconds = resendCooldownSeconds > 0 ? resendCooldownSeconds : 60;
        DeliveryCode = deliveryCode;
    }

    public string Email { get; }
    public string MaskedEmail { get; }
    public bool VerificationEmailSent { get; }
    public int ResendCooldownSeconds { get; }
    public string? DeliveryCode { get; }

    private static string Mask(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return "***";
        var parts = email.Trim().Split('@');
        var local = parts[0];
        var domain = parts[^1];
        return (local.Length <= 2 ? local[..1] : local[..2]) + "***@" + domain;
    }
}

/// <summary>Service-level outcome of account creation.</summary>
public sealed class RegistrationResult
{
    public bool RequiresEmailConfirmation { get; init; }
    public bool EmailSent { get; init; }
    public string? ErrorCode { get; init; }
    public string? UserMessage { get; init; }
    public int ResendCooldownSeconds { get; init; } = 60;
}

/*
 * One verification-code challenge for a user, held as a hash with expiry, send and attempt
 * counters and a consumption time; a new instance counts as sent once, now.
 */
namespace ZENVEVAN.Core.Models;

public class EmailVerificationChallenge
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string EmailNormalized { get; set; } = string.Empty;
    public string CodeHash { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime LastSentAtUtc { get; set; } = DateTime.UtcNow;
    public int SendCount { get; set; } = 1;
    public int AttemptCount { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
}

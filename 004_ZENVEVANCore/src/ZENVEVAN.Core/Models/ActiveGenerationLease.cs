/*
 * Lease record tying a user to a server instance, with a UTC acquire time, an expiry time and a
 * released flag.
 */
namespace ZENVEVAN.Core.Models;

public class ActiveGenerationLease
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string ServerInstanceId { get; set; } = string.Empty;
    public DateTime AcquiredAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
    public bool IsReleased { get; set; }
}

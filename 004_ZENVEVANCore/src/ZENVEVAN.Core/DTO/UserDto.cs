/*
 * Holds a user's profile: identity, email confirmation, ballot balance, and optional creation and
 * last-login times.
 */
namespace ZENVEVAN.Core.DTO;

public sealed class UserProfileDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public bool EmailConfirmed { get; set; }
    public int BallotBalance { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

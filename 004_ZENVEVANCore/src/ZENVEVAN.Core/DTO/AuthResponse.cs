/*
 * Carries the outcome of a sign-in: an access token and a refresh token with their expiry times,
 * the user's identity fields, the current ballot balance and the email-confirmation flag.
 */
namespace ZENVEVAN.Core.DTO;

public class AuthResponse
{
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public DateTime Expires { get; set; }
    public DateTime RefreshExpires { get; set; }
    
    /// <summary>Текущий баланс бюллетеней (живой снапшот).</summary>
    public int BallotBalance { get; set; }

    public bool EmailConfirmed { get; set; }
}

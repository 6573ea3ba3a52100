namespace ZenveVan.Desktop.Services;

/// <summary>Holds a secret password (e.g. the client's own API key).</summary>
public interface ISecretInput
{
    string Password { get; set; }
}

using ZenveVan.Desktop.Services;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Platform;

/// <summary>Пароль из PasswordBox: view model читает и очищает его, не храня копию.</summary>
public sealed class SecretInput : ISecretInput
{
    private readonly PasswordBox _box;

    public SecretInput(PasswordBox box) => _box = box;

    public string Password
    {
        get => _box.Password;
        // Assigning null clears the box instead of storing null.
        set => _box.Password = value ?? string.Empty;
    }
}

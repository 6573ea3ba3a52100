/*
 * Keeps one refresh token with its user id as JSON, encrypted before it is stored. On Windows the
 * bytes are protected with DPAPI for the current user; elsewhere AES is used with a key hashed
 * from the machine name, user name and service name, and the IV is stored before the ciphertext.
 * On macOS the bytes go to MacKeychainStorage under a fixed service and account, and any file copy
 * is deleted; other platforms write them to a file under local application data. Loading tries the
 * keychain first, then the file, and any failure while loading clears both stores.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class SecureCredentialStore : ISecureCredentialStore
{
    private const string ServiceName = "ZENVEVAN";
    private const string AccountName = "refresh-token";
    private readonly ILogger<SecureCredentialStore> _logger;
    private readonly string _legacyStorePath;

    public SecureCredentialStore(ILogger<SecureCredentialStore> logger)
    {
        _logger = logger;
        // The folder is created in the constructor so later writes and reads find it;
        // CreateDirectory does nothing if it already exists.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ServiceName, "secrets");
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            // Вне Windows ключ выводится из открытых имён машины и пользователя: папку с токеном открывает только владелец.
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        _legacyStorePath = Path.Combine(directory, "refresh-token.bin");
    }

    public async Task SaveRefreshTokenAsync(string userId, string refreshToken, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new StoredCredential { UserId = userId, RefreshToken = refreshToken });
        var protectedBytes = Protect(Encoding.UTF8.GetBytes(payload));

        if (OperatingSystem.IsMacOS())
        {
            MacKeychainStorage.Save(ServiceName, AccountName, protectedBytes);
            if (File.Exists(_legacyStorePath))
            {
                File.Delete(_legacyStorePath);
            }
            return;
        }

        await File.WriteAllBytesAsync(_legacyStorePath, protectedBytes, cancellationToken).ConfigureAwait(false);
    }

    public Task<string?> LoadRefreshTokenAsync(string userId, CancellationToken cancellationToken = default)
    {
        var credential = LoadStoredCredential();
        // The token is returned only if the stored user id matches. For example, a stored "a"
        // asked for as "b" gives null, and so does an empty store.
        return Task.FromResult(credential?.UserId == userId ? credential.RefreshToken : null);
    }

    public Task<string?> LoadAnyRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        // The stored user id is ignored, so whoever saved last wins.
        return Task.FromResult(LoadStoredCredential()?.RefreshToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsMacOS())
        {
            MacKeychainStorage.Delete(ServiceName, AccountName);
        }

        // The file is checked on every platform because macOS may still hold a copy from before
        // migration.
        if (File.Exists(_legacyStorePath))
        {
            File.Delete(_legacyStorePath);
        }

        return Task.CompletedTask;
    }

    private StoredCredential? LoadStoredCredential()
    {
        try
        {
            byte[]? protectedBytes = null;
            if (OperatingSystem.IsMacOS())
            {
                protectedBytes = MacKeychainStorage.Load(ServiceName, AccountName);
            }

            // On macOS this runs only when the keychain returned nothing; on other platforms it
            // always runs.
            if (protectedBytes is null && File.Exists(_legacyStorePath))
            {
                protectedBytes = File.ReadAllBytes(_legacyStorePath);
                // An empty file is not migrated and is left in place; the check below treats it as
                // no credential.
                if (OperatingSystem.IsMacOS() && protectedBytes.Length > 0)
                {
                    MacKeychainStorage.Save(ServiceName, AccountName, protectedBytes);
                    File.Delete(_legacyStorePath);
                    _logger.LogInformation("Migrated refresh token storage from legacy file to macOS Keychain.");
                }
            }

            if (protectedBytes is null || protectedBytes.Length == 0)
            {
                return null;
            }

            var unprotected = Unprotect(protectedBytes);
            return JsonSerializer.Deserialize<StoredCredential>(Encoding.UTF8.GetString(unprotected));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load secure refresh token; clearing corrupted store.");
            // ClearAsync does its work synchronously, so the stores are already deleted before
            // null is returned.
            _ = ClearAsync();
            return null;
        }
    }

    private static byte[] Protect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        // A new IV is generated on every save, so the same token gives different bytes each time.
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
        // The stored layout is a 16-byte IV followed by the ciphertext, which Unprotect splits
        // apart.
        return aes.IV.Concat(cipher).ToArray();
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }

        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        // AES blocks are 16 bytes, so the IV takes the first 16 bytes.
        aes.IV = data.Take(16).ToArray();
        using var decryptor = aes.CreateDecryptor();
        var cipher = data.Skip(16).ToArray();
        return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
    }

    private static byte[] DeriveKey()
    {
        // If the machine or user name changes, the key changes too; decryption then fails, and the
        // load clears the store.
        var material = $"{Environment.MachineName}{Environment.UserName}{ServiceName}";
        // SHA-256 gives 32 bytes, so the cipher runs as AES-256.
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    private sealed class StoredCredential
    {
        public string UserId { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
    }
}

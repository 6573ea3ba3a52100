/*
 * Stores byte arrays in the macOS Keychain as generic-password items by running the security
 * command-line tool, with each value Base64-encoded as the password text. Save deletes any
 * existing item and then adds a new one, Load reads an item back and decodes it, and Delete
 * removes it. Load and Delete turn any failure into null or nothing, while errors from adding in
 * Save propagate. Every call starts a new security process and waits for it to exit.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Минимальная обертка над macOS Keychain через /usr/bin/security (generic-password items).
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychainStorage
{
    public static void Save(string service, string account, byte[] data)
    {
        // Removing first means the add starts with no existing item for this service and account.
        Delete(service, account);
        var tempPath = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(tempPath, data);
            // The add command is written to `security -i` on standard input instead of being
            // passed as process arguments; -U updates the item if one still exists.
            RunSecurityWithInput($"add-generic-password -s {Quote(service)} -a {Quote(account)} -w {Quote(Convert.ToBase64String(data))} -U");
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public static byte[]? Load(string service, string account)
    {
        try
        {
            // -w prints only the password, and Trim drops the trailing newline before Base64
            // decoding.
            var output = RunSecurity($"find-generic-password -s {Quote(service)} -a {Quote(account)} -w");
            if (string.IsNullOrWhiteSpace(output))
                return null;
            return Convert.FromBase64String(output.Trim());
        }
        catch
        {
            // A missing item, a non-zero exit or invalid Base64 all come back as null.
            return null;
        }
    }

    public static void Delete(string service, string account)
    {
        try
        {
            RunSecurity($"delete-generic-password -s {Quote(service)} -a {Quote(account)}");
        }
        catch
        {
            // item may not exist
        }
    }

    private static string RunSecurity(string args)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }
        };

        // Checked before Start, so on other platforms the process is never launched.
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Keychain is only available on macOS.");

        process.Start();
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit becomes an InvalidOperationException carrying the tool's error text.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"security exited {process.ExitCode}: {stderr}");
        return stdout;
    }

    private static void RunSecurityWithInput(string command)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Keychain is only available on macOS.");

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                Arguments = "-i",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }
        };

        process.Start();
        process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"security exited {process.ExitCode}: {stderr}");
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes, so ab"c becomes "ab\"c"; other
    /// characters pass through unchanged.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}

/*
 * Vets a URL or file path before it is handed to a shell launch. URLs must be absolute https, or
 * http to a loopback host name. File checks reject blank and UNC-style input, resolve the path to
 * absolute form, and require the file to exist; TryValidateLocalFile also requires it to sit under
 * the temp directory or the local application data folder. On success fullPath carries the
 * resolved path, and on failure error carries the reason.
 */
namespace ZENVEVAN.Core.Security;

/// <summary>Проверки перед вызовом Process.Start / UseShellExecute.</summary>
public static class SafeLaunchGuard
{
    private static readonly HashSet<string> AllowedUrlSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "https",
        "http"
    };

    public static bool TryValidateUrl(string? url, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            error = "URL не указан.";
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            error = "Некорректный URL.";
            return false;
        }

        if (!AllowedUrlSchemes.Contains(uri.Scheme))
        {
            error = "Схема URL не разрешена: " + uri.Scheme;
            return false;
        }

        if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !IsLocalHost(uri.Host))
        {
            error = "HTTP разрешён только для localhost.";
            return false;
        }

        return true;
    }

    public static bool TryValidateLocalFile(string? path, out string fullPath, out string? error)
    {
        fullPath = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Путь к файлу не указан.";
            return false;
        }

        // The UNC test runs on the raw input, before GetFullPath, and only sees the backslash
        // form.
        if (path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            error = "UNC-пути не разрешены.";
            return false;
        }

        try
        {
            // GetFullPath resolves relative input against the current directory and collapses '..'
            // segments, so the later root check sees the final location; its exceptions become the
            // error message.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            error = "Некорректный путь: " + ex.Message;
            return false;
        }

        if (!File.Exists(fullPath))
        {
            error = "Файл не найден.";
            return false;
        }

        // The allowed roots are the temp folder and, when the system reports one, local
        // application data.
        var tempRoot = Path.GetFullPath(Path.GetTempPath());
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = new List<string> { tempRoot };
        if (!string.IsNullOrWhiteSpace(appData))
        {
            roots.Add(Path.GetFullPath(appData));
        }

        var normalizedPath = fullPath;
        var allowed = roots.Any(root => IsUnderRoot(normalizedPath, root));
        if (!allowed)
        {
            error = "Файл вне разрешённых каталогов.";
            return false;
        }

        return true;
    }

    /// <summary>Проверка пути вложения от пользователя (без требования TEMP/LocalAppData).</summary>
    public static bool TryValidateUserFile(string? path, out string fullPath, out string? error)
    {
        fullPath = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Путь к файлу не указан.";
            return false;
        }

        if (path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            error = "UNC-пути не разрешены.";
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            error = "Некорректный путь: " + ex.Message;
            return false;
        }

        if (!File.Exists(fullPath))
        {
            error = "Файл не найден.";
            return false;
        }

        return true;
    }

    private static bool IsLocalHost(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
           || host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending a separator keeps sibling folders out: with root C:\Temp, C:\Temp\a.txt passes but
    /// C:\Temp2\a.txt does not. The second test accepts the root itself, and both comparisons
    /// ignore case.
    /// </summary>
    private static bool IsUnderRoot(string fullPath, string root)
    {
        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
               || fullPath.Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}

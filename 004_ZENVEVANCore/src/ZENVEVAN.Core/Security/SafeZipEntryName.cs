/*
 * Turns an arbitrary name into a single file-name segment for a ZIP entry, returning the fallback
 * whenever nothing usable is left.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace ZENVEVAN.Core.Security;

/// <summary>Безопасное имя записи в ZIP (без path traversal).</summary>
public static class SafeZipEntryName
{
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();

    public static string Sanitize(string fileName, string fallback = "file")
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return fallback;
        }

        // Backslashes become '/' so a single separator covers both styles. Leading "./" prefixes
        // are then stripped repeatedly, followed by leading "../" prefixes, so "../../a.txt"
        // becomes "a.txt".
        var name = fileName.Replace('\\', '/').Trim();
        while (name.StartsWith("./", StringComparison.Ordinal))
        {
            name = name[2..];
        }

        while (name.StartsWith("../", StringComparison.Ordinal))
        {
            name = name[3..];
        }

        // Keeps only the last segment, so "docs/report.txt" gives "report.txt"; a result of "." or
        // ".." is rejected next.
        name = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
        {
            return fallback;
        }

        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Replaces ':', slashes and any character invalid on the current platform with '_', so
            // the set of replaced characters differs by operating system.
            if (ch is '/' or '\\' or ':' || InvalidChars.Contains(ch))
            {
                sb.Append('_');
                continue;
            }

            sb.Append(ch);
        }

        var cleaned = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }
}

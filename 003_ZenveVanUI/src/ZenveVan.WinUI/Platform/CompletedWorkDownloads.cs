/*
 * Copies a finished document into a downloads folder without overwriting anything. The first free
 * name among "name.ext", "name (2).ext" and "name (3).ext" is used, and a failed copy removes the
 * partial file. NativeKnownFolders supplies the default folder from the Windows shell, and falls
 * back to a path under the user profile when the shell call fails.
 */
using System.Runtime.InteropServices;
using ZenveVan.Desktop.Services;

namespace ZenveVan.WinUI.Platform;

/// <summary>Копирует готовую работу (DOCX) в папку «Загрузки» под свободным именем и возвращает путь копии.</summary>
public sealed class CompletedWorkDownloads : ICompletedWorkDownloads
{
    private readonly string _downloadsPath;

    public CompletedWorkDownloads(string downloadsPath) => _downloadsPath = downloadsPath;

    public async Task<string?> SaveAsync(string sourceDocxPath, CancellationToken cancellationToken = default)
    {
        // A blank or missing source gives null instead of an exception.
        if (string.IsNullOrWhiteSpace(sourceDocxPath) || !File.Exists(sourceDocxPath)) return null;
        Directory.CreateDirectory(_downloadsPath);
        var name = Path.GetFileNameWithoutExtension(sourceDocxPath);
        var extension = Path.GetExtension(sourceDocxPath);
        var target = Path.Combine(_downloadsPath, name + extension);
        // Example: with report.docx and report (2).docx present, the loop stops at report
        // (3).docx.
        for (var index = 2; File.Exists(target); index++)
            target = Path.Combine(_downloadsPath, $"{name} ({index}){extension}");
        // CreateNew fails instead of overwriting if the chosen name appeared after the existence
        // check.
        await using (var source = File.OpenRead(sourceDocxPath))
        await using (var copy = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
        {
            // On a copy failure or cancellation, the stream is closed first so the partial file
            // can be deleted, then the error is rethrown.
            try { await source.CopyToAsync(copy, cancellationToken); }
            catch { copy.Close(); File.Delete(target); throw; }
        }
        return target;
    }
}

/// <summary>Известные папки Windows.</summary>
public static class NativeKnownFolders
{
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Папка «Загрузки» пользователя (FOLDERID_Downloads), иначе %USERPROFILE%\Downloads.</summary>
    public static string DownloadsPath
    {
        get
        {
            try { return SHGetKnownFolderPath(Downloads, 0, IntPtr.Zero); }
            catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, caught above, and returns the
    /// path string directly.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token);
}

using ZenveVan.Desktop.Helpers;
using ZenveVan.Desktop.Services;
using Windows.ApplicationModel.DataTransfer;

namespace ZenveVan.WinUI.Platform;

/// <summary>Буфер обмена Windows: текст кладётся через DataPackage в UI-потоке и остаётся после выхода (Flush).</summary>
public sealed class NativeClipboard : IClientClipboard
{
    /// <summary>
    /// The copy is queued to the UI thread, so the call returns before the clipboard changes. null
    /// is copied as empty text.
    /// </summary>
    public void SetText(string text) => UiThread.BeginInvoke(() =>
    {
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(text ?? string.Empty);
        Clipboard.SetContent(package);
        Clipboard.Flush();
    });
}

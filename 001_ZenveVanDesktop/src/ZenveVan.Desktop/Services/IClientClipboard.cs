/*
 * Single-method contract for writing text to the clipboard.
 */
namespace ZenveVan.Desktop.Services;

public interface IClientClipboard
{
    void SetText(string text);
}

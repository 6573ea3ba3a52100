/*
 * Message boxes of the info, success, warning, error and confirmation kinds, each in a blocking
 * and an awaitable form, with an optional caption.
 */
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public interface IMessageBoxService
{
    void ShowInfo(string message, string caption = null);
    void ShowSuccess(string message, string caption = null);
    void ShowWarning(string message, string caption = null);
    void ShowError(string message, string caption = null);
    /// <summary>
    /// Only the confirmation methods return a value, which is the user's choice as a bool.
    /// </summary>
    bool ShowConfirmation(string message, string caption = null);
    Task<bool> ShowConfirmationAsync(string message, string caption = null);
    Task ShowInfoAsync(string message, string caption = null);
    Task ShowSuccessAsync(string message, string caption = null);
    Task ShowWarningAsync(string message, string caption = null);
    Task ShowErrorAsync(string message, string caption = null);
}

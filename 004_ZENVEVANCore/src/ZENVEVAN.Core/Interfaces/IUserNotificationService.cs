/*
 * Declares user notifications at four severity levels plus yes/no confirmations. Each confirmation
 * comes with or without a caption, in both blocking and async forms.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Контракт пользовательских уведомлений.
/// </summary>
public interface IUserNotificationService
{
    #region Методы уведомлений

    void ShowInfo(string message);
    void ShowSuccess(string message);
    void ShowWarning(string message);
    void ShowError(string message);

    bool ShowConfirmation(string message);
    bool ShowConfirmation(string message, string caption);

    Task<bool> ShowConfirmationAsync(string message);
    Task<bool> ShowConfirmationAsync(string message, string caption);
    #endregion
}

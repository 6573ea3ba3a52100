/*
 * Sends user messages to one of two places. The fire-and-forget Show* methods post a single line,
 * prefixed with the caption, to the window's info bar. The *Async and confirmation methods build a
 * modal dialog on the UI thread, and a one-slot gate makes dialogs wait for each other. A
 * confirmation returns true only when the primary button was pressed.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Platform;

/// <summary>
/// Сообщения пользователю: короткие — в InfoBar окна (WindowContext.Notification),
/// ожидаемые (*Async, подтверждения) — в ContentDialog поверх окна.
/// </summary>
public sealed class NativeMessages : IMessageBoxService, IUserNotificationService
{
    private readonly WindowContext _context;
    /// <summary>
    /// Serializes dialogs; each ShowAsync waits here until the previous dialog has closed.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NativeMessages(WindowContext context) => _context = context;

    public void ShowInfo(string message, string caption = null) => Notify(message, caption, InfoBarSeverity.Informational);
    public void ShowSuccess(string message, string caption = null) => Notify(message, caption, InfoBarSeverity.Success);
    public void ShowWarning(string message, string caption = null) => Notify(message, caption, InfoBarSeverity.Warning);
    public void ShowError(string message, string caption = null) => Notify(message, caption, InfoBarSeverity.Error);
    /// <summary>
    /// These overloads forward a null caption, so the message is shown without a prefix.
    /// </summary>
    public void ShowInfo(string message) => ShowInfo(message, null);
    public void ShowSuccess(string message) => ShowSuccess(message, null);
    public void ShowWarning(string message) => ShowWarning(message, null);
    public void ShowError(string message) => ShowError(message, null);

    /// <summary>
    /// Default titles apply only to null; an empty caption is passed through unchanged.
    /// </summary>
    public Task ShowInfoAsync(string message, string caption = null) => ShowAsync(message, caption ?? "Сообщение", null);
    public Task ShowSuccessAsync(string message, string caption = null) => ShowAsync(message, caption ?? "Готово", null);
    public Task ShowWarningAsync(string message, string caption = null) => ShowAsync(message, caption ?? "Внимание", null);
    public Task ShowErrorAsync(string message, string caption = null) => ShowAsync(message, caption ?? "Ошибка", null);

    public Task<bool> ShowConfirmationAsync(string message) => ShowConfirmationAsync(message, null);
    public Task<bool> ShowConfirmationAsync(string message, string caption = null) =>
        ShowAsync(message, caption ?? "Подтверждение", "Да");

    public bool ShowConfirmation(string message) => ShowConfirmation(message, null);

    /// <summary>Синхронное подтверждение допустимо только вне UI-потока (UI-поток ждать диалог не может).</summary>
    public bool ShowConfirmation(string message, string caption = null) =>
        _context.Window?.DispatcherQueue.HasThreadAccess == true
            ? throw new InvalidOperationException("Синхронное подтверждение в UI-потоке невозможно: используйте ShowConfirmationAsync.")
            : ShowConfirmationAsync(message, caption).GetAwaiter().GetResult();

    private void Notify(string message, string? caption, InfoBarSeverity severity) =>
        _context.Notify(string.IsNullOrWhiteSpace(caption) ? message : $"{caption}: {message}", severity);

    private Task<bool> ShowAsync(string message, string caption, string? primary) => _context.OnUiAsync(async () =>
    {
        // Waits asynchronously on the UI thread, so the UI stays responsive while a dialog is
        // queued.
        await _gate.WaitAsync();
        try
        {
            var root = _context.Root ?? throw new InvalidOperationException("Window is unavailable");
            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = caption,
                Content = new TextBlock { Text = message, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = primary is null ? "OK" : "Отмена",
                PrimaryButtonText = primary ?? string.Empty,
                DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary
            };
            // Closing with Escape or the close button gives false.
            return await _context.ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        }
        finally { _gate.Release(); }
    });
}

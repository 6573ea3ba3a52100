/*
 * Relays toast requests to whatever UI has subscribed: Show raises ToastRequested synchronously on
 * the caller's thread, and with no subscribers the toast is dropped.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class InAppToastService : IInAppToastService
{
    public event EventHandler<InAppToast>? ToastRequested;

    public bool HasSubscribers => ToastRequested is not null && ToastRequested.GetInvocationList().Length > 0;

    public void Show(InAppToast toast)
    {
        ToastRequested?.Invoke(this, toast);
    }

    public void Show(string title, string message, InAppToastKind kind = InAppToastKind.Info)
    {
        Show(new InAppToast { Title = title, Message = message, Kind = kind });
    }
}

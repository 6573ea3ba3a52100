using System;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Показ всплывающего toast-уведомления внутри окна приложения по событиям запроса.
/// UI-компонент и таймер не нужно держать в Core — это чистый сервис на событиях, чтобы его
/// можно было тестировать без UI и переиспользовать из разных ViewModel.
/// </summary>
public interface IInAppToastService
{
    /// <summary>
    /// Возникает при каждом новом toast. Подписчик (UI-контейнер) сам решает, как его показать и скрыть.
    /// </summary>
    event System.EventHandler<InAppToast>? ToastRequested;

    /// <summary>
    /// Есть ли подписчики — чтобы ViewModel мог не делать ничего, если контейнер ещё не подключён.
    /// </summary>
    bool HasSubscribers { get; }

    /// <summary>
    /// Each call raises ToastRequested. If nothing has subscribed, the toast is not shown anywhere,
    /// so check HasSubscribers when that matters.
    /// </summary>
    void Show(InAppToast toast);

    /// <summary>
    /// kind is Info unless given.
    /// </summary>
    void Show(string title, string message, InAppToastKind kind = InAppToastKind.Info);
}

/*
 * Logs an exception with its context, then shows a user-facing message from UserFacingErrorMapper
 * through the notification service. It does nothing while the application is shutting down, and
 * the async variant runs the same synchronous path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Errors;

namespace ZenveVan.Desktop.Services
{
    public class ErrorHandler : IErrorHandler
    {
        private readonly ILogger<ErrorHandler> _logger;
        private readonly IUserNotificationService _notificationService;

        public ErrorHandler(ILogger<ErrorHandler> logger, IUserNotificationService notificationService)
        {
            _logger = logger;
            _notificationService = notificationService;
        }

        public void Handle(Exception exception, string? context = null)
        {
            // During shutdown the exception is neither logged nor shown; it is dropped silently.
            if (ApplicationLifecycle.IsShuttingDown)
            {
                return;
            }

            // A null context is logged as a placeholder, but the mapper still receives the
            // original null.
            _logger.LogError(exception, "Ошибка в контексте: {Context}", context ?? "неизвестно");
            var userMessage = ToUserMessage(exception, context);
            _notificationService.ShowError(userMessage);
        }

        public string ToUserMessage(Exception exception, string? context = null)
        {
            return UserFacingErrorMapper.ToUserMessage(exception, context);
        }

        public Task HandleAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default)
        {
            // Completes synchronously, and the cancellation token is never checked.
            Handle(exception, context);
            return Task.CompletedTask;
        }
    }
}

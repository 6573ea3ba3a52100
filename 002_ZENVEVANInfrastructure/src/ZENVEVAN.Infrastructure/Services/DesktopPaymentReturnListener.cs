/*
 * Serves a fixed HTML return page on a loopback HTTP port (7891 by default) so that a browser has
 * somewhere to land. TryStart registers both loopback host names, starts the listener and begins a
 * background accept loop. If starting fails, it releases what it created, logs a warning and
 * returns null, so callers go on without the page. ServeAsync answers only GET /signin-payment
 * with the page, gives 404 to anything else, and closes every response it accepts. DisposeAsync
 * cancels the shared token and closes the listener, then awaits the loop before disposing the
 * token.
 */
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class DesktopPaymentReturnListener : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it is valid even before ServeAsync is assigned.
    /// </summary>
    private Task _serve = Task.CompletedTask;
    private ILogger? _logger;

    public static DesktopPaymentReturnListener? TryStart(ILogger logger, int port = 7891)
    {
        DesktopPaymentReturnListener listener = new();
        listener._logger = logger;
        // Both host names are registered so a browser reaches the page through either one.
        listener._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener._listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener._listener.Start();
            listener._serve = listener.ServeAsync();
            return listener;
        }
        catch (HttpListenerException exception)
        {
            // The instance is discarded on this path and DisposeAsync never runs for it, so the
            // listener and token are released here.
            listener._listener.Close();
            listener._stop.Dispose();
            logger.LogWarning(
                "Payment return page unavailable (listener code {Code}); browser and server status checks remain available.",
                exception.ErrorCode);
            return null;
        }
    }

    private async Task ServeAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // WaitAsync lets a stop request end a pending accept; the resulting
                // OperationCanceledException is swallowed by the outer filter.
                HttpListenerContext context = await _listener.GetContextAsync()
                    .WaitAsync(_stop.Token)
                    .ConfigureAwait(false);
                try
                {
                    if (context.Request.HttpMethod != HttpMethod.Get.Method ||
                        context.Request.Url?.AbsolutePath != "/signin-payment")
                    {
                        context.Response.StatusCode = 404;
                        // The finally block still runs on continue, so the 404 is sent with an
                        // empty body.
                        continue;
                    }
                    byte[] body = Encoding.UTF8.GetBytes(
                        "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>Zalsalia — оплата</title>" +
                        "<h1>Вернитесь в Zalsalia</h1><p>Приложение проверяет статус оплаты на сервере. " +
                        "Эту вкладку можно закрыть.</p></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    // The page is never cached, may load no resources and cannot be framed.
                    context.Response.Headers["Cache-Control"] = "no-store";
                    context.Response.Headers["Content-Security-Policy"] =
                        "default-src 'none'; frame-ancestors 'none'";
                    // The length is set before the first write, because headers go out with it.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, _stop.Token)
                        .ConfigureAwait(false);
                }
                catch (IOException)
                {
                }
                catch (HttpListenerException)
                {
                }
                finally
                {
                    // Closing here means every accepted request gets a response, even when the
                    // client disconnected mid-write.
                    context.Response.Close();
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (HttpListenerException) when (_stop.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (
            exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            // Reached only for these types before a stop request, meaning the listener failed on
            // its own; other exception types fault _serve and rethrow from DisposeAsync.
            _logger?.LogWarning(
                "Payment return page stopped ({ErrorType}); server verification continues.",
                exception.GetType().Name);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the outer filters treat the errors caused by the next line as a
        // normal shutdown.
        _stop.Cancel();
        _listener.Close();
        try
        {
            await _serve.ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the awaited loop throws, so the token is always disposed.
            _stop.Dispose();
        }
    }
}

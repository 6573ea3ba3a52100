/*
 * Reports an exception with optional context text, either synchronously or as an awaitable,
 * cancellable call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public interface IErrorHandler
{
    void Handle(Exception exception, string? context = null);
    Task HandleAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default);
}

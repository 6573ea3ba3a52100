/*
 * Extracts text from a file path, synchronously through ParseFile and asynchronously through
 * ParseFileAsync and ExtractTextAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public interface IFileParser
{
    string ParseFile(string filePath);
    Task<string> ParseFileAsync(string filePath, CancellationToken cancellationToken = default);
    Task<string> ExtractTextAsync(string filePath, CancellationToken cancellationToken = default);
}

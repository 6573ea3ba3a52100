/*
 * Contract for reading a file at a path into generation material text, with cancellation.
 */
namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationMaterialParser
{
    Task<string> ParseGenerationMaterialAsync(string path, CancellationToken token = default);
}

/*
 * Three generation operations, read and written as JSON through GenerationOperationConverter,
 * which falls back to Solve.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models
{
    [JsonConverter(typeof(GenerationOperationConverter))]
    public enum GenerationOperation
    {
        FullWork,
        Solve,
        FragmentRegeneration
    }
}

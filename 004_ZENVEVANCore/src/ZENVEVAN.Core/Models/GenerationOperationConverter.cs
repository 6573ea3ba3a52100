/*
 * Makes System.Text.Json read and write GenerationOperation as camelCase strings, rejecting
 * numeric values.
 */
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models;

public sealed class GenerationOperationConverter : JsonStringEnumConverter<GenerationOperation>
{
    public GenerationOperationConverter()
        : base(System.Text.Json.JsonNamingPolicy.CamelCase, false)
    {
    }
}

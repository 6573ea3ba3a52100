/*
 * Makes System.Text.Json read and write GenerationTier as camelCase strings, rejecting numeric
 * values.
 */
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models;

public sealed class GenerationTierJsonConverter : JsonStringEnumConverter<GenerationTier>
{
    public GenerationTierJsonConverter()
        : base(System.Text.Json.JsonNamingPolicy.CamelCase, false) { }
}

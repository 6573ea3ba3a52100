/*
 * Three tiers, numbered 0 to 2, serialized as names by GenerationTierJsonConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models
{
    [JsonConverter(typeof(GenerationTierJsonConverter))]
    public enum GenerationTier
    {
        Low,
        Medium,        
        High
    }
}

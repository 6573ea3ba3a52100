/*
 * Maps GenerationTier between JSON and the enum, accepting a numeric ordinal or a member name in
 * any letter case, and writing the name. Anything unrecognized reads as Medium.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models;

public sealed class GenerationTierJsonConverter : JsonConverter<GenerationTier>
{
    public override GenerationTier Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            int number = reader.GetInt32();
            return ParseEnum(number);
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            string? value = reader.GetString();

            // For example, "high" and "HIGH" both give High, while "" or "extreme" give Medium.
            return !string.IsNullOrEmpty(value) && Enum.TryParse<GenerationTier>(value, true, out var result)
                ? result
                : GenerationTier.Medium;
        }

        return GenerationTier.Medium;
    }

    public override void Write(Utf8JsonWriter writer, GenerationTier value, JsonSerializerOptions options)
    {
        // Output is the name, such as "Low", not the ordinal.
        writer.WriteStringValue(value.ToString());
    }

    private static GenerationTier ParseEnum(int number)
    {
        GenerationTier result = GenerationTier.Medium;

        // IsDefined limits numbers to 0, 1 and 2, so 5 or -1 return Medium.
        if (Enum.IsDefined(typeof(GenerationTier), number))
        {
            result = (GenerationTier)number;
        }

        return result;
    }
}

/*
 * Converts GenerationOperation to and from JSON: reading takes a number or a case-insensitive
 * name, and writing emits the name. Undefined numbers, empty or unmatched strings and other token
 * kinds all become Solve rather than failing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.Models;

public sealed class GenerationOperationConverter : JsonConverter<GenerationOperation>
{
    public override GenerationOperation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws for a fraction or a value beyond int range, so those numbers are not
            // defaulted.
            int number = reader.GetInt32();
            return ParseEnum(number);
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            string? value = reader.GetString();

            return !string.IsNullOrEmpty(value) && Enum.TryParse<GenerationOperation>(value, true, out var result)
                ? result
                : GenerationOperation.Solve;

        }
     
        return GenerationOperation.Solve;
    }

    public override void Write(Utf8JsonWriter writer, GenerationOperation value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }

    private static GenerationOperation ParseEnum(int number)
    {
        GenerationOperation result = GenerationOperation.Solve;

        // For example, 2 gives FragmentRegeneration and 9 keeps Solve.
        if (Enum.IsDefined(typeof(GenerationOperation), number))
        {
            result = (GenerationOperation)number;
        }

        return result;
    }
}

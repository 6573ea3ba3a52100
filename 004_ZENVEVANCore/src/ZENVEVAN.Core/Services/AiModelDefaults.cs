/*
 * Supplies the built-in model list that AiModelCatalog uses when configuration lists no models,
 * and the id used when no default is configured. CreateStandardModels builds a new list of four
 * definitions on each call, all with the same base URL and with prices per million tokens.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Services;

public static class AiModelDefaults
{
    /// <summary>
    /// Used as both Id and Model of the first entry, so a match on either field finds it.
    /// </summary>
    public const string DefaultModelId = "gpt-5.4-mini";

    public static IReadOnlyList<AiModelDefinition> CreateStandardModels() =>
    [
        new AiModelDefinition
        {
            Id = DefaultModelId,
            DisplayName = "GPT 5.4 Mini",
            Model = DefaultModelId,
            BaseUrl = "https://api.aitunnel.ru/v1/",
            InputPricePerMTok = 144m,
            OutputPricePerMTok = 864m
        },
        new AiModelDefinition
        {
            Id = "gemini-3.5-flash",
            DisplayName = "Gemini 3.5 Flash",
            Model = "gemini-3.5-flash",
            BaseUrl = "https://api.aitunnel.ru/v1/",
            InputPricePerMTok = 288m,
            OutputPricePerMTok = 1728m
        },
        new AiModelDefinition
        {
            Id = "grok-4.3",
            DisplayName = "Grok 4.3",
            Model = "grok-4.3",
            BaseUrl = "https://api.aitunnel.ru/v1/",
            InputPricePerMTok = 240m,
            OutputPricePerMTok = 480m
        },
        new AiModelDefinition
        {
            Id = "gpt-5.5-pro",
            DisplayName = "GPT 5.5 Pro",
            Model = "gpt-5.5-pro",
            BaseUrl = "https://api.aitunnel.ru/v1/",
            InputPricePerMTok = 5760m,
            OutputPricePerMTok = 34560m
        }
    ];

    /// <summary>
    /// Relies on the default-id entry being first in the list.
    /// </summary>
    public static AiModelDefinition GetFallbackModel() => CreateStandardModels()[0];
}

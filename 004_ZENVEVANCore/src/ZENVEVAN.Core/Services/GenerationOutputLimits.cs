using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Services;

/// <summary>
/// Лимиты выходного объёма для дорогих моделей.
/// </summary>
public static class GenerationOutputLimits
{
    /// <summary>Минимальный лимит max_output_tokens для генерации.</summary>
    public const int MinMaxOutputTokens = 256;

    /// <summary>Верхний предел max_output_tokens для OpenAI-compatible API.</summary>
    public const int AbsoluteMaxOutputTokens = 128_000;

    /// <summary>Модели с ценой вывода до 3000 ₽ за миллион токенов работают без жёсткого лимита.</summary>
    public const int DefaultUnrestrictedOutputMaxPricePerMTok = 3000;

    /// <summary>
    /// The comparison is inclusive. Because GetModel maps null or unknown ids to the default model,
    /// those ids are judged by the default model's price.
    /// </summary>
    public static bool IsCheapOutputModel(IAiModelCatalog modelCatalog, string modelId, int maxOutputPricePerMTok)
    {
        var pricing = modelCatalog.GetPricingForModel(modelId);
        return pricing.OutputPricePerMTok <= maxOutputPricePerMTok;
    }

    /// <summary>
    /// Прогноз длины ответа в символах.
    /// </summary>
    public static int EstimateMaxOutputChars(GenerationRequest request, TokenPricingOptions basePricing)
    {
        var chars = WorkTypeOutputEstimator.EstimateOutputChars(request.WorkType, basePricing.AverageOutputChars);
        // The estimate is capped at the global maximum generated text length.
        return Math.Min(chars, Security.GenerationRequestLimits.MaxGeneratedTextChars);
    }

    /// <summary>
    /// Лимит max_output_tokens с учётом языка модели (русский ≈ 2 символа на токен).
    /// </summary>
    public static int EstimateMaxOutputTokens(
        GenerationRequest request,
        IAiModelCatalog modelCatalog,
        TokenPricingOptions basePricing,
        int outputTokenSafetyMarginPercent = 10)
    {
        var modelId = string.IsNullOrWhiteSpace(request.AiModelId)
            ? modelCatalog.DefaultModelId
            : request.AiModelId;
        var pricing = modelCatalog.GetPricingForModel(modelId);
        // A zero or negative chars-per-token setting falls back to the default ratio.
        var ratio = pricing.RussianCharsPerToken > 0 ? pricing.RussianCharsPerToken : TokenCostCalculatorHelper.DefaultRussianCharsPerToken;
        var predictedChars = EstimateMaxOutputChars(request, basePricing);
        var tokens = TokenCostCalculatorHelper.EstimateTokensFromChars(predictedChars, ratio);
        // The margin is clamped to 0–50 percent. The default 10 gives a multiplier of 1.10, so
        // 10000 tokens become 11000, rounded up.
        var multiplier = 1m + (Math.Clamp(outputTokenSafetyMarginPercent, 0, 50) / 100m);
        var estimated = (int)Math.Ceiling(tokens * multiplier);
        // The result always stays within 256–128000, whatever the estimate.
        return Math.Clamp(estimated, MinMaxOutputTokens, AbsoluteMaxOutputTokens);
    }

    /// <summary>
    /// Для дешёвых моделей оба лимита = null (без обрезания).
    /// </summary>
    public static (int? MaxOutputTokens, int? MaxOutputChars) ResolveOutputLimits(
        GenerationRequest request,
        IAiModelCatalog modelCatalog,
        TokenPricingOptions basePricing,
        int outputTokenSafetyMarginPercent,
        int unrestrictedOutputMaxPricePerMTok = DefaultUnrestrictedOutputMaxPricePerMTok)
    {
        // AiModelId may be null or blank here. The catalog then prices the default model, the same
        // model EstimateMaxOutputTokens picks.
        if (IsCheapOutputModel(modelCatalog, request.AiModelId, unrestrictedOutputMaxPricePerMTok))
        {
            // Returning null for both limits means no cap is sent and the text is not truncated.
            return (null, null);
        }

        return (
            EstimateMaxOutputTokens(request, modelCatalog, basePricing, outputTokenSafetyMarginPercent),
            EstimateMaxOutputChars(request, basePricing));
    }
}

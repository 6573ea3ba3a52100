/*
 * Estimates the cost of one model call from per-million-token rates. The input size picks a tariff
 * bracket when one applies, and cached input gets a discount.
 */
using System;
using System.Linq;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Services;

public static class AiProviderCost
{
    public static decimal Estimate(
        AiModelDefinition model,
        int inputTokens,
        int outputTokens,
        int cachedInputTokens = 0)
    {
        var input = Math.Max(0, inputTokens);
        var output = Math.Max(0, outputTokens);
        // Input billing is a step function: crossing the threshold moves the
        // entire input to the next bracket.
        var tariff = model.ContextTariffs
            .Where(x => input >= x.FromInputTokens)
            .OrderByDescending(x => x.FromInputTokens)
            .FirstOrDefault();
        var inputRate = tariff?.InputPricePerMTok ?? model.InputPricePerMTok;
        var outputRate = tariff?.OutputPricePerMTok ?? model.OutputPricePerMTok;
        // Cached tokens are capped at the clamped input count. With 1,000,000 input, 400,000
        // cached and a 0.75 discount, 700,000 tokens are billed at the input rate.
        var cached = Math.Clamp(cachedInputTokens, 0, input);
        var cachedMultiplier = Math.Clamp(model.CachedInputDiscount, 0m, 1m);
        return ((input - cached * cachedMultiplier) * inputRate + output * outputRate) / 1_000_000m;
    }
}

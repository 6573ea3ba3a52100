/*
 * Turns text sizes into ballot counts by handing the configured pricing options and a
 * chars-per-token ratio to TokenCostCalculatorHelper. Estimates come from a whole request, or from
 * a prompt plus an expected output length. The exact cost uses the real generated text and the
 * pricing of the chosen model from the catalog.
 */
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;

namespace ZENVEVAN.Infrastructure.Services;

public class TokenCostCalculator : ITokenCostCalculator
{
    private readonly TokenPricingOptions _options;
    private readonly IAiModelCatalog _modelCatalog;

    public TokenCostCalculator(TokenPricingOptions options, IAiModelCatalog modelCatalog)
    {
        _options = options;
        _modelCatalog = modelCatalog;
    }

    public int CalculateRequiredBallots(string inputText, int estimatedOutputChars, decimal? rubPerBallot = null)
    {
        return TokenCostCalculatorHelper.CalculateBallots(
            inputText, estimatedOutputChars, _options, GetCharsPerToken(), rubPerBallot);
    }

    public Task<int> EstimateCostAsync(GenerationRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(
            TokenCostCalculatorHelper.CalculateBallotsForRequest(
                request,
                _modelCatalog,
                _options,
                GetCharsPerToken()));
    }

    public Task<int> EstimateCostFromPromptAsync(string prompt, int? estimatedOutputChars = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When no output length is given, the configured average output size is used, so a
        // prompt-only estimate still charges for an answer.
        var estOut = estimatedOutputChars ?? _options.AverageOutputChars;

        return Task.FromResult(CalculateRequiredBallots(prompt, estOut));
    }

    public Task<int> CalculateExactCostAsync(string prompt, string generatedText, string? aiModelId = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var effectivePricing = _modelCatalog.GetPricingForModel(aiModelId);
        // Overwrites the margin and rub-per-ballot on the pricing object returned by the catalog
        // with the configured values. The model's own rates are kept, while every model gets the
        // same markup and ballot price.
        effectivePricing.ProfitMarginPercent = _options.ProfitMarginPercent;
        effectivePricing.RubPerBallot = _options.RubPerBallot;

        return Task.FromResult(
            TokenCostCalculatorHelper.CalculateBallotsFromPromptAndOutput(
                prompt,
                generatedText,
                effectivePricing,
                GetCharsPerToken()));
    }

    /// <summary>
    /// Falls back to 2 characters per token when the configured ratio is zero or negative, so the
    /// helper never receives a non-positive ratio.
    /// </summary>
    private int GetCharsPerToken()
    {
        return _options.RussianCharsPerToken <= 0
            ? 2
            : _options.RussianCharsPerToken;
    }
}

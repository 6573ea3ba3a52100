/*
 * Declares cost estimation in ballots. It offers a synchronous count from input text and expected
 * output length with an optional rubles-per-ballot rate, async estimates from a request or a
 * prompt, and an exact cost from a prompt plus the generated text.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Сервис для приблизительного расчета количества токенов и оценки стоимости запроса.
/// </summary>
public interface ITokenCostCalculator
{
    int CalculateRequiredBallots(
        string inputText,
        int estimatedOutputChars,
        decimal? rubPerBallot = null);
    Task<int> EstimateCostAsync(GenerationRequest request, CancellationToken cancellationToken = default);
    Task<int> EstimateCostFromPromptAsync(string prompt, int? estimatedOutputChars = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// aiModelId is optional and defaults to null.
    /// </summary>
    Task<int> CalculateExactCostAsync(string prompt, string generatedText, string? aiModelId = null, CancellationToken cancellationToken = default);
}

using Xunit;
using Microsoft.Extensions.Options;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Tests.Core;

public class TokenCostCalculatorTests
{
    // По умолчанию: 144 ₽ / 864 ₽ за 1M токенов, наценка 20 %, 12 ₽ за балл, 2 символа на токен.
    private static readonly TokenPricingOptions Pricing = new();

    /// <summary>
    /// Characters become tokens at 2 per token, so 2,000,000 characters equal 1M tokens. The ballot
    /// result is rounded up, and output length is also given in characters.
    /// </summary>
    [Theory]
    [InlineData(2_000_000, 0, null, 15)]  // 1M входных токенов: 144 × 1,2 / 12 = 14,4 → 15
    [InlineData(0, 2_000_000, 24.0, 44)]  // 1M выходных токенов: 864 × 1,2 / 24 = 43,2 → 44
    [InlineData(2_000_000, 0, 0.0, 15)]   // неположительный курс балла заменяется на 12 ₽
    [InlineData(0, 0, null, 1)]           // не меньше одного балла
    public void BallotsFollowTokenPriceMarginAndRate(int inputChars, int outputChars, double? rubPerBallot, int expected) =>
        Assert.Equal(expected, TokenCostCalculatorHelper.CalculateBallots(
            new string('а', inputChars), outputChars, Pricing, rubPerBallot: (decimal?)rubPerBallot));

    [Theory]
    [InlineData("", 5)]                  // модель по умолчанию: минимум курсовой
    [InlineData("grok-4.3", 5)]          // модель дешевле базовой — минимум не снижается
    [InlineData("gemini-3.5-flash", 10)] // вдвое дороже базовой → минимум × 2
    [InlineData("gpt-5.5-pro", 200)]     // в 40 раз дороже → минимум × 40
    public void CourseWorkEstimateScalesMinimumByModelPrice(string modelId, int expected)
    {
        var catalog = new AiModelCatalog(Options.Create(new AiModelsOptions()), Options.Create(Pricing));
        var request = new GenerationRequest { WorkType = "Курсовая работа", Theme = "Оборотный капитал", AiModelId = modelId };
        Assert.Equal(expected, TokenCostCalculatorHelper.CalculateEstimatedBallotsForRequest(request, catalog, Pricing));
    }
}

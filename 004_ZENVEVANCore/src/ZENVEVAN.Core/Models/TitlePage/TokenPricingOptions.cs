namespace ZENVEVAN.Core.Models;

public class TokenPricingOptions
{
    /// <summary>
    /// Цена входных токенов за 1M.
    /// </summary>
    public decimal InputPricePerMTok { get; set; } = 144.0m;

    /// <summary>
    /// Цена выходных токенов за 1M.
    /// </summary>
    public decimal OutputPricePerMTok { get; set; } = 864.0m;

    /// <summary>
    /// A percentage, so 20 means 20%, not a factor of 0.2.
    /// </summary>
    public decimal ProfitMarginPercent { get; set; } = 20.0m;

    /// <summary>
    /// Средний объём выхода в символах.
    /// </summary>
    public int AverageOutputChars { get; set; } = 12000;

    /// <summary>
    /// At 12 rubles per ballot, a cost of 120 rubles comes to 10 ballots.
    /// </summary>
    public decimal RubPerBallot { get; set; } = 12m;

    /// <summary>
    /// Кириллица: ~2 симв./токен. Для входного контекста.
    /// </summary>
    public int RussianCharsPerToken { get; set; } = 2;

    /// <summary>
    /// Накладной объём шаблона в символах.
    /// </summary>
    public int TemplateOverheadChars { get; set; } = 1200;
}

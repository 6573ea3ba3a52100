namespace ZENVEVAN.Core.Models;

/// <summary>Описание модели ИИ и её тарифов (рубли за миллион токенов).</summary>
public class AiModelDefinition
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public decimal InputPricePerMTok { get; set; }
    public decimal OutputPricePerMTok { get; set; }

    /// <summary>Доля цены входа для кэшированных токенов (0..1).</summary>
    public decimal CachedInputDiscount { get; set; }

    public List<AiContextTariff> ContextTariffs { get; set; } = new();
}

/*
 * Fixed list of the three generation tiers with Russian titles and descriptions, with Medium
 * flagged as recommended. Label returns the title for a tier and falls back to a fixed text for
 * null or unlisted values.
 */
namespace ZENVEVAN.Core.Models;

public sealed record GenerationTierChoice(GenerationTier Tier, string Title, string Description, bool Recommended = false)
{
    public static IReadOnlyList<GenerationTierChoice> All { get; } =
    [
        new(GenerationTier.Low, "Быстро", "Простые задачи и быстрые черновики"),
        new(GenerationTier.Medium, "Оптимально", "Баланс качества, скорости и стоимости", true),
        new(GenerationTier.High, "Максимум", "Сложные и объёмные работы")
    ];

    public static string Label(GenerationTier? tier) =>
        All.FirstOrDefault(x => x.Tier == tier)?.Title ?? "Предыдущая версия";

    /// <summary>Код уровня, как он передаётся серверу.</summary>
    public string Code => Tier.ToString();
}

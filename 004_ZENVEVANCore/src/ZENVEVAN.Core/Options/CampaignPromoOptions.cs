namespace ZENVEVAN.Core.Options;

/// <summary>Промо-кампания «Старт учёбы»: бонус баллов к ежемесячной подписке.</summary>
public sealed class CampaignPromoOptions
{
    public const string SectionName = "CampaignPromo";

    public bool Enabled { get; set; }

    /// <summary>Срок применения бонуса (UTC).</summary>
    public DateTime? StartsAtUtc { get; set; }

    /// <summary>
    /// Nullable like StartsAtUtc; nothing here checks that it falls after the start.
    /// </summary>
    public DateTime? EndsAtUtc { get; set; }

    /// <summary>Общий лимит применений промо-кода.</summary>
    public int MaxRedemptions { get; set; } = 10_000;

    public int BallotBonus { get; set; } = 5;

    public string Code { get; set; } = "SEPT2026";
}

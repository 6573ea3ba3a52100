namespace ZENVEVAN.Core.Models.Moderation;

public class TeacherSuggestion
{
    public long Id { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string Position { get; set; } = string.Empty;

    public string Faculty { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the catalog default university. A new suggestion starts Pending, with CreatedAt
    /// at UTC now.
    /// </summary>
    public string University { get; set; } = UniversityCatalog.Default;

    public SuggestionStatus Status { get; set; } = SuggestionStatus.Pending;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// ReviewedAt, ReviewerComment and ApprovedTeacherId are separate nullable fields, and nothing
    /// here sets them together.
    /// </summary>
    public DateTime? ReviewedAt { get; set; }

    public string? ReviewerComment { get; set; }

    /// <summary>
    /// Версия клиентского приложения на момент отправки.
    /// </summary>
    public string? ClientVersion { get; set; }

    public string? UserFingerprint { get; set; }

    /// <summary>
    /// Источник записи.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// userId отправителя.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Id преподавателя, созданного при принятии предложения.
    /// </summary>
    public int? ApprovedTeacherId { get; set; }
}

/*
 * Mutable class describing a review of a generation result, keyed by history id. A new instance
 * has Version 1, empty text and hash, PaymentState "Settled", IncludedRepairState "Unavailable"
 * and empty lists; only Repair, Presentation and NumericTruthJson may be null.
 */
namespace ZENVEVAN.Core.DTO;

/// <summary>
/// Серверная модель пользовательского рассмотрения результата. Она не содержит MinIO-путей,
/// внутренних моделей, имён файлов или других операционных деталей.
/// </summary>
public sealed class GenerationReview
{
    public int HistoryId { get; set; }
    public int Version { get; set; } = 1;
    public string Text { get; set; } = "";
    public string TextHash { get; set; } = "";
    /// <summary>
    /// Takes DateTime.UtcNow when the instance is created, so it holds UTC unless reassigned.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string PaymentState { get; set; } = "Settled";
    public string IncludedRepairState { get; set; } = "Unavailable";
    public decimal IncludedRepairRemainingRub { get; set; }
    public GenerationReviewRepair? Repair { get; set; }
    public List<GenerationReviewIssue> Issues { get; set; } = [];
    public List<GenerationReviewMaterial> Materials { get; set; } = [];
    public List<GenerationReviewEvent> Events { get; set; } = [];
    public GenerationReviewPresentation? Presentation { get; set; }
    public List<GenerationReviewRequirement> Requirements { get; set; } = [];
    public string? NumericTruthJson { get; set; }
}

/*
 * Plain data shapes for reviewing generated documents: requirement outcomes, issues tied to spans
 * of text, extracted materials, review events, point price quotes, a repair record with its
 * request, and a bundle of student, teacher and work. The types hold values and defaults only,
 * with no methods.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.DTO;

public sealed record GenerationReviewRequirement(
    string Id,
    string Section,
    string Status,
    string Evidence,
    string Decision = "Unchanged");

/// <summary>
/// A new issue gets a fresh Guid, starts in state "Open" at document version 1, and has the code
/// "content_review" until it is reassigned.
/// </summary>
public sealed class GenerationReviewIssue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = "content_review";
    public string Requirement { get; set; } = "";
    public string RequirementId { get; set; } = "";
    public string Section { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Quote { get; set; } = "";
    /// <summary>
    /// Start is nullable, so an issue can carry no text offset at all. Length is a plain int and
    /// stays at zero unless it is set.
    /// </summary>
    public int? Start { get; set; }
    public int Length { get; set; }
    public string State { get; set; } = "Open";
    public int DocumentVersion { get; set; } = 1;
    public string AnchorHash { get; set; } = "";
    public string Resolution { get; set; } = "";
}

public sealed class GenerationReviewMaterial
{
    /// <summary>
    /// Each instance draws its own Guid and stamps AddedAt from the UTC clock at construction, so
    /// two materials built from the same text still differ in both fields.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid IssueId { get; set; }
    public string Section { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Text { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Status { get; set; } = "ExtractedUnverified";
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
}

public sealed record GenerationReviewEvent(
    string RequestId,
    string Fingerprint,
    int Version,
    Guid IssueId,
    string Action,
    DateTime At);

public sealed record GenerationPriceQuote(
    int EstimatedPoints,
    int MaximumPoints,
    string BudgetMode);

public sealed class GenerationReviewRepair
{
    public string Reason { get; set; } = "";
    public string State { get; set; } = "Unavailable";
    public string ModelId { get; set; } = "";
    /// <summary>
    /// These token and byte figures (8000, 2048, 2000) are only initial values, kept until a caller
    /// overwrites them.
    /// </summary>
    public int InputTokens { get; set; } = 8000;
    public int BillableOutputTokens { get; set; } = 2048;
    public int MaximumMaterialBytes { get; set; } = 2000;
    /// <summary>
    /// The arrays start empty rather than null, so a fresh repair can be enumerated without null
    /// checks.
    /// </summary>
    public string[] AllowedSourceCitations { get; set; } = [];
    public Guid[] IssueIds { get; set; } = [];
    public Guid[] OriginalIssueIds { get; set; } = [];
    public GenerationPriceQuote? Price { get; set; }
    public bool Available { get; set; }
    public decimal ProtectedBudgetRub { get; set; }
    public decimal? ActualCostRub { get; set; }
    public Guid? OperationId { get; set; }
    public Guid? ReserveId { get; set; }
    public string? RequestId { get; set; }
    public string? Fingerprint { get; set; }
    public int? SourceVersion { get; set; }
    public string? ResponseText { get; set; }
    public string? FinishReason { get; set; }
    public bool Refused { get; set; }
    public int? ObservedInputTokens { get; set; }
    public int? ObservedOutputTokens { get; set; }
    public string? ObservedModel { get; set; }
    public string? ObservedProvider { get; set; }
    public GenerationReviewRepairRequest? OriginalRequest { get; set; }
}

/// <summary>
/// MaterialExcerpt defaults to an empty string, so callers can omit it.
/// </summary>
public sealed record GenerationReviewRepairRequest(
    int ExpectedVersion,
    string RequestId,
    Guid[] IssueIds,
    string MaterialExcerpt = "");

public sealed record GenerationReviewPresentation(
    Student Student,
    Teacher Teacher,
    WorkRequest Work);

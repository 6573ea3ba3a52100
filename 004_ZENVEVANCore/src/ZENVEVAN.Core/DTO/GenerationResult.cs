/*
 * Carries the outcome of one generation: the success flag and error text, the generated text with
 * optional preview bytes and a temporary DOCX path, cost figures, truncation and cost-cap flags,
 * warnings and an optional review.
 */
namespace ZENVEVAN.Core.DTO;

public class GenerationResult
{
    public bool Success { get; set; }
    public string GeneratedText { get; set; } = string.Empty;
    public byte[]? PreviewBytes { get; set; }
    public string TempDocxPath { get; set; } = string.Empty;
    public string GenerationId { get; set; } = string.Empty;
    public int EstimatedCost { get; set; }
    public int ReservedAmount { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool WasTruncated { get; set; }
    public bool WasCostCapped { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
    public string? WarningMessage { get; set; }
    public GenerationReview? Review { get; set; }
}

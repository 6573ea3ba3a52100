/*
 * Immutable records for source analysis: a quote with points and part progress for a document
 * fingerprint, a request confirming points, and the resulting text with part coverage.
 */
namespace ZENVEVAN.Core.DTO.Knowledge
{
    public sealed record SourceAnalysisQuote(
        Guid DocumentId,
        string Fingerprint,
        int Points,
        int Parts,
        int CompletedParts,
        bool Available,
        string ErrorCode);

    public sealed record SourceAnalysisRequest(
        Guid DocumentId,
        string Fingerprint,
        int ConfirmedPoints,
        string RequestId);

    public sealed record SourceAnalysisResult(string Text, int CoveredParts, int TotalParts);
}

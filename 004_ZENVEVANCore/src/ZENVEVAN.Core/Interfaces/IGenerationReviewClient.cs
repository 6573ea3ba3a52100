/*
 * Contract for a generation's review, keyed by history id. It can read or update the review, quote
 * a repair for a request, apply a repair, and save a given version as DOCX to a path.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationReviewClient
{
    Task<GenerationReview> GetAsync(int historyId, CancellationToken token = default);
    Task<GenerationReview> UpdateAsync(int historyId, GenerationReviewMutation mutation, CancellationToken token = default);
    Task<GenerationReviewRepair> QuoteAsync(GenerationRequest request, CancellationToken token = default);
    Task<GenerationReview> RepairAsync(int historyId, GenerationReviewRepairRequest request, CancellationToken token = default);
    Task SaveDocxAsync(int historyId, int version, string path, CancellationToken token = default);
}

/*
 * Records for searching or questioning a set of documents, and a saved question with its response
 * and time.
 */
namespace ZENVEVAN.Core.DTO.Knowledge
{
    public sealed record SourceSearchRequest(string Query, Guid[] DocumentIds);
    public sealed record SourceQueryRequest(string Question, Guid[] DocumentIds);
    public sealed record SourceQuestionDto(Guid Id, string Question, KnowledgeQueryResponse Response, DateTime CreatedAt);
}

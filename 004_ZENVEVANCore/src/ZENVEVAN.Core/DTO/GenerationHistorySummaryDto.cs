/*
 * Describes one saved generation in a history list, and a page of such entries. The page carries
 * its number, size, total count and a has-more flag, all set by whoever builds it.
 */
namespace ZENVEVAN.Core.DTO;

public sealed class GenerationHistorySummaryDto
{
    public int Id { get; set; }
    public string WorkType { get; set; } = string.Empty;
    public string Theme { get; set; } = string.Empty;
    public string Discipline { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public int Cost { get; set; }
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Null when the generation has no rating.
    /// </summary>
    public int? Rating { get; set; }
}

public sealed class PaginatedHistoryResponse
{
    public IReadOnlyList<GenerationHistorySummaryDto> Items { get; init; } =
        Array.Empty<GenerationHistorySummaryDto>();

    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public bool HasMore { get; init; }
}

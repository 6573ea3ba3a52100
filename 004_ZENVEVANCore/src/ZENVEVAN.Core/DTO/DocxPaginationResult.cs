/*
 * Immutable record holding the docx pagination outcome that the inspection report carries, with
 * all values fixed at creation. Until filled, Status is "Unverified" with Reason
 * "renderer_not_configured", and page numbers are nullable, so absent data stays distinct from a
 * real page zero.
 */
namespace ZENVEVAN.Core.DTO
{
    /// <summary>
    /// Результат оценки пагинации docx через внешний рендерер.
    /// </summary>
    public sealed record DocxPaginationResult
    {
        // == Статусы / диагностика ==
        public string Status { get; init; } = "Unverified";
        public string Reason { get; init; } = "renderer_not_configured";
        public string Engine { get; init; } = "";
        public string Image { get; init; } = "";

        // == Постраничные данные ==
        public int? TotalPages { get; init; }
        public int? MainFirstPage { get; init; }
        public int? MainLastPage { get; init; }
        public string MainRangeStatus { get; init; } = "Unverified";
        public string FontsStatus { get; init; } = "Unverified";
        public string PaperStatus { get; init; } = "Unverified";
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public int[] PossiblyBlankPages { get; init; } = [];
        public string BlankPageStatus { get; init; } = "Unverified";
        public string TableLayoutStatus { get; init; } = "Unverified";
        public string HeadingLayoutStatus { get; init; } = "Unverified";
        public string ContentsStatus { get; init; } = "Unverified";
    }
}

/*
 * Immutable record reporting a document check, whose init-only properties are set once at creation
 * or copied with with-expressions; Pagination starts as a default instance, so it is non-null
 * unless set to null.
 */
namespace ZENVEVAN.Core.DTO
{
    /// <summary>
    /// Объективный отчет о документе и его проверке.
    /// </summary>
    public sealed record DocumentInspectionResult
    {
        /// <summary>
        /// Every status string here defaults to "Unverified", while counts default to zero.
        /// </summary>
        public string TechnicalStatus { get; init; } = "Unverified";
        public string QualityStatus { get; init; } = "Unverified";
        public int GeneratorCharacters { get; init; }
        public int GeneratorMainCharacters { get; init; }
        public string TableDataStatus { get; init; } = "Unverified";
        public string FormulaSemanticsStatus { get; init; } = "Unverified";

        // Метрики docx
        public int DocxMainCharacters { get; init; }
        public int DocxMainWords { get; init; }
        public string MetricDifference { get; init; } = "Unverified";

        // Хеширование
        public string DocumentHash { get; init; } = "";

        // Пагинация OOXML
        public DocxPaginationResult Pagination { get; init; } = new();
    }
}

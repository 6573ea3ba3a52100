/*
 * Carries one source document's metadata and derives display labels for its status, size and page
 * count.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed record SourceDocumentDto(
    Guid Id,
    Guid CollectionId,
    string Title,
    string FileName,
    string ContentType,
    long FileSize,
    int CharCount,
    int? PageCount,
    int UnreadablePages,
    string Status,
    bool IsFavorite,
    DateTime CreatedAt)
{
    /// <summary>
    /// Any status other than Ready or NeedsReview falls through to the default label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "Ready" => "Готово",
        "NeedsReview" => "Нужна проверка",
        _ => "Обрабатывается"
    };

    /// <summary>
    /// Sizes under 1 MiB show in KB and larger ones in MB, so 512000 bytes gives 500 КБ and 1572864
    /// gives 1.5 МБ.
    /// </summary>
    public string SizeLabel => FileSize < 1_048_576
        ? $"{FileSize / 1024.0:0.#} КБ"
        : $"{FileSize / 1_048_576.0:0.0} МБ";

    public string LocationLabel => PageCount is { } pages
        ? $"{pages} стр."
        : "Структурный документ";
}

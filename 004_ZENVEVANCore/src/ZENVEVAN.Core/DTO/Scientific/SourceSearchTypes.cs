/*
 * Maps free-form publication type strings onto a fixed set of canonical keys, turns those keys
 * into Russian display labels, and tidies search query text; Label runs Normalize first, so a null
 * or unknown type gets the label "Другое".
 */
using System.Text;

namespace ZENVEVAN.Core.DTO.Scientific;

public static class SourceSearchTypes
{
    /// <summary>
    /// Matching ignores case after trimming, so " Journal-Article " gives "article", while null
    /// falls to the discard arm and gives "other".
    /// </summary>
    public static string Normalize(string? type) => type?.Trim().ToLowerInvariant() switch
    {
        "book" or "monograph" or "edited-book" or "reference-book" => "book",
        "journal-article" or "article" => "article",
        "proceedings-article" or "conference-paper" => "conference-paper",
        "proceedings" or "proceedings-series" => "proceedings",
        "book-part" or "reference-entry" or "book-chapter" => "book-chapter",
        "dissertation" => "dissertation",
        "review" => "review",
        "report" => "report",
        "posted-content" or "preprint" => "preprint",
        _ => "other"
    };

    public static string Label(string? type) => Normalize(type) switch
    {
        "book" => "Книга",
        "article" => "Статья",
        "conference-paper" => "Материал конференции",
        "proceedings" => "Сборник",
        "book-chapter" => "Глава книги",
        "dissertation" => "Диссертация",
        "review" => "Обзор",
        "report" => "Отчёт",
        "preprint" => "Препринт",
        _ => "Другое"
    };

    /// <summary>
    /// Splitting on a null separator breaks at any whitespace and drops empty parts, so "  a\tb "
    /// becomes "a b" and null becomes "".
    /// </summary>
    public static string Query(string? value) =>
        string.Join(' ', (value ?? "").Normalize(NormalizationForm.FormKC)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}

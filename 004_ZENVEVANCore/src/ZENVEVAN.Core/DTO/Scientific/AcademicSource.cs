/*
 * Immutable description of a found publication, holding bibliographic fields, status flags,
 * warnings and per-provider provenance. Computed properties turn these into display strings: a
 * joined author list, a year/journal/DOI line and an evidence label chosen from warnings,
 * retraction and status.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.DTO.Scientific;

public sealed record AcademicSource
{
    public required string SourceId { get; init; }
    public required string Title { get; init; }
    public string? Doi { get; init; }
    public IReadOnlyList<string> Authors { get; init; } = [];
    public string AuthorsLabel => string.Join(", ", Authors);
    public int? Year { get; init; }
    public string? Journal { get; init; }
    public string? Publisher { get; init; }
    public IReadOnlyList<string> Isbns { get; init; } = [];
    public IReadOnlyList<string> Organizations { get; init; } = [];
    public string? Type { get; init; }
    public bool IsRetracted { get; init; }
    public bool HasCorrections { get; init; }
    public bool? IsOpenAccess { get; init; }
    public string? License { get; init; }
    public string? Abstract { get; init; }
    public string? LandingPageUrl { get; init; }
    public string? FullTextUrl { get; init; }
    public string? FullTextXmlUrl { get; init; }
    /// <summary>
    /// Blank or null parts are skipped, so Year 2020 with no Journal and Doi "10.1/x" gives "2020 ·
    /// 10.1/x"; with all three missing the result is empty.
    /// </summary>
    public string DetailsLabel => string.Join(" · ", new[] { Year?.ToString(), Journal, Doi }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public ScientificSourceStatus Status { get; init; }
    /// <summary>
    /// Holds a single Found entry unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<ScientificSourceStatus> Evidence { get; init; } = [ScientificSourceStatus.Found];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<ScientificProviderProvenance> Provenance { get; init; } = [];
    /// <summary>
    /// A "metadata_only" warning takes precedence over retraction, which takes precedence over
    /// Status; Status values other than MetadataVerified and AbstractAvailable get the generic
    /// found-publication label.
    /// </summary>
    public string EvidenceLabel => Warnings.Contains("metadata_only")
        ? "Библиографическое описание; полный текст не предоставлен"
        : IsRetracted
            ? "Публикация отозвана"
            : Status switch
            {
                ScientificSourceStatus.MetadataVerified => "Метаданные сверены",
                ScientificSourceStatus.AbstractAvailable => "Доступна аннотация",
                _ => "Найдена публикация; полный текст не обработан"
            };
}

/// <summary>
/// One provider's record of the source: provider name, that provider's id and extra key/value
/// metadata.
/// </summary>
public sealed record ScientificProviderProvenance(
    string Provider,
    string ProviderId,
    IReadOnlyDictionary<string, string> Metadata);

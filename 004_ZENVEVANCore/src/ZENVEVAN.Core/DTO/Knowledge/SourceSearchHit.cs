/*
 * Pairs a matched fragment with its document's title and a search score.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed record SourceSearchHit(
    SourceFragmentDto Fragment,
    string DocumentTitle,
    double Score);

/*
 * Wraps a history entry for display. Download availability and the expiry label come from the
 * retention period and are fixed at creation, while the tier and tag text are rebuilt on each
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using ZENVEVAN.Core.Utilities;

namespace ZENVEVAN.Core.Models;

/// <summary>Элемент списка истории для UI.</summary>
public sealed class GenerationHistoryListItem
{
    public required GenerationHistoryEntry Entry { get; init; }

    public bool CanDownload { get; init; }

    public string ExpiresAtLabel { get; init; } = string.Empty;

    public string TierLabel => GenerationTierChoice.Label(Entry.GenerationTier);

    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Empty when there are no tags; otherwise each tag gets a '#' prefix and tags are joined by "
    /// · ", so ["math", "exam"] gives "#math · #exam".
    /// </summary>
    public string TagsDisplay =>
        Tags.Count == 0 ? string.Empty : string.Join(" · ", Tags.Select(t => "#" + t));

    /// <summary>
    /// Tags are left empty here and must be assigned afterwards.
    /// </summary>
    public static GenerationHistoryListItem FromEntry(GenerationHistoryEntry entry, int retentionDays) =>
        new()
        {
            Entry = entry,
            CanDownload = GenerationHistoryRetention.CanDownload(entry, retentionDays),
            ExpiresAtLabel = GenerationHistoryRetention.GetExpiresLabel(entry, retentionDays),
        };
}

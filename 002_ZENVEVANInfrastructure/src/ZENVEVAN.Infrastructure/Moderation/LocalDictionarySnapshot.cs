/*
 * Holds in-memory lists of local teacher, work-type and moderation-message entries, with the next
 * local id for each. Teacher and work-type ids start at -1 and message ids start at 1.
 */
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>Снимок локального словаря модерации.</summary>
internal sealed class LocalDictionarySnapshot
{
    public List<LocalTeacherEntry> Teachers { get; set; } = [];

    public List<LocalWorkTypeEntry> WorkTypes { get; set; } = [];

    public List<LocalModerationMessageEntry> Messages { get; set; } = [];

    public int NextTeacherLocalId { get; set; } = -1;

    public long NextWorkTypeLocalId { get; set; } = -1;

    public long NextMessageLocalId { get; set; } = 1;
}

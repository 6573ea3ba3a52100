/*
 * Computes retention for generation history entries. A day count is normalized and added to an
 * entry's UTC timestamp to get its expiry, and that expiry drives the expiry check, download
 * permission and the display label. utcNow can be passed in to pin the current time for checks.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Utilities;

public static class GenerationHistoryRetention
{
    /// <summary>
    /// Zero or negative day counts are replaced by the configured default.
    /// </summary>
    public static int NormalizeDays(int retentionDays) =>
        retentionDays >= 1 ? retentionDays : ZENVEVAN.Core.Options.GenerationHistoryOptions.DefaultRetentionDays;

    public static DateTime GetExpiresAtUtc(DateTime timestampUtc, int retentionDays) =>
        timestampUtc.AddDays(NormalizeDays(retentionDays));

    public static bool IsExpired(GenerationHistoryEntry entry, int retentionDays, DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        var expiresAt = GetExpiresAtUtc(entry.Timestamp.ToUniversalTime(), retentionDays);
        // The boundary counts as expired: an entry made at noon with 7 days is expired from noon
        // seven days later.
        return expiresAt <= now;
    }

    public static DateTime GetCutoffUtc(int retentionDays, DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        // Entries timestamped at or before this cutoff are the ones IsExpired reports as expired.
        return now.AddDays(-NormalizeDays(retentionDays));
    }

    /// <summary>
    /// Download also requires non-blank generated text.
    /// </summary>
    public static bool CanDownload(GenerationHistoryEntry entry, int retentionDays) =>
        !string.IsNullOrWhiteSpace(entry.GeneratedText) && !IsExpired(entry, retentionDays);

    public static string GetExpiresLabel(GenerationHistoryEntry entry, int retentionDays)
    {
        if (IsExpired(entry, retentionDays))
        {
            return "Срок истёк";
        }

        var expiresAt = GetExpiresAtUtc(entry.Timestamp.ToUniversalTime(), retentionDays);
        // The expiry is computed in UTC but shown in local time.
        return $"До {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}";
    }
}

/*
 * Records install and first-launch analytics events at startup. MarkPendingInstallEvent writes a
 * marker file holding the current UTC time in round-trip format. When that marker exists, the next
 * TrackStartupEventsAsync sends an install event and deletes the marker. The first-launch event is
 * passed to TrackOnceAsync on every call, under its own key.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public static class StartupAnalyticsBootstrap
{
    private static readonly string PendingInstallFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenveVan",
        "pending-install-analytics");

    public static void MarkPendingInstallEvent()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PendingInstallFlagPath)!);
        File.WriteAllText(PendingInstallFlagPath, DateTime.UtcNow.ToString("O"));
    }

    public static async Task TrackStartupEventsAsync(
        IProductAnalyticsTracker tracker,
        string client,
        CancellationToken cancellationToken = default)
    {
        if (File.Exists(PendingInstallFlagPath))
        {
            await tracker.TrackOnceAsync(
                    "Analytics:TrackedInstall",
                    "install",
                    new Dictionary<string, string> { ["client"] = client },
                    cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // The marker is deleted only after tracking returns. If tracking throws, the
                // marker stays and the install event is attempted again on the next start.
                File.Delete(PendingInstallFlagPath);
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }

        await tracker.TrackOnceAsync(
                "Analytics:TrackedFirstLaunch",
                "first_launch",
                new Dictionary<string, string> { ["client"] = client },
                cancellationToken)
            .ConfigureAwait(false);
    }
}

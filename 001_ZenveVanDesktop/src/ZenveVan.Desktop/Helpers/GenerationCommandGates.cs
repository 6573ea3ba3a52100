using System.Threading;

namespace ZenveVan.Desktop.Helpers;

/// <summary>
/// Pure predicates for the generation workspace commands. Extracted so the "can I start?"
/// decision is unit-testable without an <see cref="System.Windows.Input.ICommand"/> or any
/// network/UI machinery, and serves as the documented gate-decision surface.
/// </summary>
public static class GenerationCommandGates
{
    /// <summary>
    /// Whether a new generation can start. It is refused while another is already running
    /// (<paramref name="isGenerating"/>), while the cost check fails (<paramref name="costOk"/> false),
    /// or while the theme, the student or the teacher data are missing.
    /// </summary>
    public static bool CanGenerate(
        bool isGenerating,
        bool costOk,
        bool hasTheme,
        bool hasStudent,
        bool teacherOk)
    {
        // All five conditions must hold; any single false one disables starting.
        return !isGenerating && costOk && hasTheme && hasStudent && teacherOk;
    }

    public static bool CanRegenerate(bool hasLastRequest, bool isGenerating)
    {
        // Regenerating needs a previous request to replay and no run in flight.
        return hasLastRequest && !isGenerating;
    }

    /// <summary>
    /// Atomically claim the single-flight token so only one generation runs. Returns
    /// <c>true</c> if this caller acquired the flag (the generation may begin), <c>false</c>
    /// if one is already in flight (the caller doesn't), i.e. at most one concurrent run.
    /// </summary>
    public static bool TryBegin(ref int inFlightFlag)
    {
        // The flag is only ever 0 or 1 here; the swap to 1 happens only when it was 0.
        return Interlocked.CompareExchange(ref inFlightFlag, 1, 0) == 0;
    }

    /// <summary>Release the single-flight token so a later generation may begin.</summary>
    public static void End(ref int inFlightFlag)
    {
        // The release is unconditional, so calling End without a matching successful TryBegin also
        // clears the flag.
        Interlocked.Exchange(ref inFlightFlag, 0);
    }
}

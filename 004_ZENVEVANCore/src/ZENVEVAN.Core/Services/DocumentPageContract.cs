/*
 * Builds a page contract for a generation request. It keeps the requested conditional pages and
 * text target apart from the physical page count. It also derives a minimum layout size, and
 * Conflict turns a physical count below that minimum into a message for the user.
 */
using System;
using System.Text.RegularExpressions;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Services;

/// <summary>
/// Separates conditional page wording from the physical page count and
/// reports impossible layout combinations.
/// </summary>
public sealed record DocumentPageContract(
    int? ConditionalPages,
    int TextTargetCharacters,
    int? PhysicalPages,
    string PhysicalScope,
    int? MinimumLayoutPages,
    string PaginationState)
{
    public static DocumentPageContract For(GenerationRequest request, int textTarget)
    {
        var course = request.WorkType.Contains("курсов", StringComparison.OrdinalIgnoreCase)
            || request.WorkType.Contains("квалификацион", StringComparison.OrdinalIgnoreCase)
            || request.WorkType == "ВКР";
        var chapterMatch = Regex.Match(
            request.RequestText, @"Главы:\s*(\d{1,2})", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
        // For course or qualification work with a "Главы: N" match, the minimum is N plus 4, plus
        // 1 more unless the bibliography is skipped. Three chapters with a bibliography give 8.
        // Without a match, TryParse fails on the empty group and the minimum stays null.
        int? minimum = course && int.TryParse(chapterMatch.Groups[1].Value, out var chapters)
            ? chapters + 4 + (request.ContinueWithoutBibliography ? 0 : 1)
            : null;
        return new(
            request.TargetPages,
            textTarget,
            request.TargetPhysicalPages,
            "WholeDocument",
            minimum,
            "RendererRequired");
    }

    public string? Conflict => PhysicalPages is { } physical &&
        MinimumLayoutPages is { } minimum && physical < minimum
        ? $"Физический объём {physical} страниц несовместим с оформлением: титул, содержание, разделы и литература требуют не менее {minimum} страниц. Условные страницы задают только объём текста."
        : null;
}

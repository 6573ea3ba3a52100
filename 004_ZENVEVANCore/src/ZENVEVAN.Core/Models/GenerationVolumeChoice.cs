/*
 * Volume options: first null (work type decides), then eleven page counts at 1800 characters per
 * page, so 10 gives 18,000.
 */
namespace ZENVEVAN.Core.Models;

public sealed record GenerationVolumeChoice(int? Pages, string Label)
{
    public static IReadOnlyList<GenerationVolumeChoice> All { get; } =
    [
        new GenerationVolumeChoice(null, "По типу работы"),
        .. new[] { 5, 10, 15, 20, 25, 30, 40, 50, 60, 80, 100 }
            .Select(pages => new GenerationVolumeChoice(pages, $"≈ {pages} страниц · {pages * 1800:N0} символов"))
    ];
}

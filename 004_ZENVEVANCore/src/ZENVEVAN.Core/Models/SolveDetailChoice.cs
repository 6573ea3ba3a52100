/*
 * Three detail levels, each pairing a code with a Russian label; ToString returns the label, so
 * bound lists display it.
 */
namespace ZENVEVAN.Core.Models;

public sealed record SolveDetailChoice(string Code, string Label)
{
    public static IReadOnlyList<SolveDetailChoice> All { get; } =
    [
        new SolveDetailChoice("brief", "Кратко"),
        new SolveDetailChoice("normal", "Средне"),
        new SolveDetailChoice("detailed", "Подробно")
    ];

    public override string ToString() => Label;
}

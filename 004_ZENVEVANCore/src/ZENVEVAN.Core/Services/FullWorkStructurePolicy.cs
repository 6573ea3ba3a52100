/*
 * Maps a work type, trimmed, lower-cased and with ё folded to е, to whether it needs an
 * introduction and conclusion and whether it needs sources; only control-work names waive sources.
 */
namespace ZENVEVAN.Core.Services;

public sealed record FullWorkStructurePolicy(bool RequiresIntroductionConclusion, bool RequiresSources)
{
    public static FullWorkStructurePolicy For(string workType)
    {
        var normalized=(workType??"").Trim().ToLowerInvariant().Replace('ё','е');
        var essay=normalized is "реферат" or "курсовая" or "курсовая работа" or "выпускная квалификационная работа" or "вкр" or "диссертация";
        var control=normalized is "контрольная" or "контрольная работа";
        return new(essay,!control);
    }
}

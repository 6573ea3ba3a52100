/*
 * Decides which input fields a work type shows and requires, then checks entered values against
 * that profile.
 */
namespace ZENVEVAN.Core.Models;

public sealed record WorkInputProfile(
    string MainFieldLabel,
    bool ShowMainField,
    bool MainFieldRequired,
    bool ShowPracticeFields)
{
    public static WorkInputProfile For(string? workType)
    {
        // Null becomes empty and falls to the default. Trimming, lower-casing and ё→е make " Отчёт
        // по практике" match the practice case.
        var normalized = (workType ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');
        if (normalized is "отчет по практике" or "отчет о практике")
            return new WorkInputProfile(string.Empty, false, false, true);

        if (normalized is "курсовая" or "курсовая работа" or "контрольная" or "контрольная работа")
            return new WorkInputProfile("Вариант (тема)", true, true, false);

        return new WorkInputProfile("Тема", true, true, false);
    }

    public bool HasRequiredInput(string? theme, string? practiceKind, string? practiceOrganization)
    {
        if (MainFieldRequired && string.IsNullOrWhiteSpace(theme)) return false;
        // Practice profiles need both kind and organization. The theme is not checked, since
        // MainFieldRequired is false there.
        if (ShowPracticeFields && (string.IsNullOrWhiteSpace(practiceKind) || string.IsNullOrWhiteSpace(practiceOrganization))) return false;
        return true;
    }
}

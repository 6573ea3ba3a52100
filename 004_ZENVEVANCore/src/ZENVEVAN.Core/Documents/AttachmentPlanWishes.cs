/*
 * Holds Russian directive phrases a user can write to use or replace a work plan taken from an
 * attachment. It also maps validation codes to user-facing Russian messages and tests a line
 * loosely against a directive.
 */
namespace ZENVEVAN.Core.Documents;

public static class AttachmentPlanWishes
{
    public const string Use = "Используй план из вложения";
    public const string Replace = "Замени исходный план планом из вложения";

    /// <summary>
    /// Any code not listed returns null, so callers can tell unknown codes from known ones.
    /// </summary>
    public static string? ValidationMessage(string code) => code switch
    {
        "full_work_material_questions_limit" => "Объедините обязательные вопросы. В одном плане можно указать до 24 вопросов.",
        "full_work_material_plan_missing" => "Во вложении нужен заголовок «План работы:» и перечень разделов под ним.",
        "full_work_material_plan_conflict" => "Указаны разные планы. Оставьте один файл с планом. Для замены плана из пожеланий выберите замену исходного плана.",
        "full_work_required_headings" => "Проверьте число глав и порядок разделов. Под заголовком «План работы:» укажите каждый раздел отдельной строкой.",
        "full_work_chapter_count" => "Укажите одно количество глав от 1 до 15.",
        "full_work_chapter_volume" => "Выбранный объём слишком велик для указанного числа глав. Увеличьте число глав или уменьшите объём.",
        _ => null
    };

    /// <summary>
    /// Trims whitespace, then trailing periods, and ignores case, so a directive ending with a full
    /// stop still matches; the directive itself is not trimmed.
    /// </summary>
    public static bool Matches(string line, string directive) =>
        string.Equals(line.Trim().TrimEnd('.'), directive, StringComparison.OrdinalIgnoreCase);
}

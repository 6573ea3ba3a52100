/*
 * Builds the text prompt sent for generation from a GenerationRequest. It writes a fixed opening
 * line, then work type, discipline and theme (always written, even when empty), then optional
 * sections for extra requirements, extra information, the student and the teacher, and finally the
 * shared AcademicGenerationInstructions text. TokenCostCalculatorHelper also feeds this prompt
 * into its per-model ballot estimate, so changes here alter quoted prices.
 */
using System.Text;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Services;

public static class GenerationPromptBuilder
{
    public static string BuildPrompt(GenerationRequest request)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Ты — помощник для генерации академических работ. Сгенерируй работу по следующим требованиям:");
        sb.AppendLine();

        sb.AppendLine($"Тип работы: {request.WorkType}");
        sb.AppendLine($"Дисциплина: {request.Discipline}");
        sb.AppendLine($"Тема: {request.Theme}");
        sb.AppendLine();

        // Optional sections, and each line inside them, are written only for non-blank values, and
        // each section ends with a blank line.
        if (!string.IsNullOrWhiteSpace(request.RequestText))
        {
            sb.AppendLine("Дополнительные требования:");
            sb.AppendLine(request.RequestText);
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(request.AdditionalInfo))
        {
            sb.AppendLine("Дополнительная информация:");
            sb.AppendLine(request.AdditionalInfo);
            sb.AppendLine();
        }

        // The student header appears when any of the three fields is filled; a lone group yields
        // the header plus just the group line.
        if (!string.IsNullOrWhiteSpace(request.StudentName) ||
            !string.IsNullOrWhiteSpace(request.StudentGroup) ||
            !string.IsNullOrWhiteSpace(request.StudentDirection))
        {
            sb.AppendLine("Информация о студенте:");
            if (!string.IsNullOrWhiteSpace(request.StudentName))
            {
                sb.AppendLine($"- ФИО: {request.StudentName}");
            }

            if (!string.IsNullOrWhiteSpace(request.StudentGroup))
            {
                sb.AppendLine($"- Группа: {request.StudentGroup}");
            }

            if (!string.IsNullOrWhiteSpace(request.StudentDirection))
            {
                sb.AppendLine($"- Направление: {request.StudentDirection}");
            }
            sb.AppendLine();
        }

        // The teacher section follows the same rule as the student section, keyed on name,
        // position and faculty.
        if (!string.IsNullOrWhiteSpace(request.TeacherName) ||
            !string.IsNullOrWhiteSpace(request.TeacherPosition) ||
            !string.IsNullOrWhiteSpace(request.TeacherFaculty))
        {
            sb.AppendLine("Информация о преподавателе:");
            if (!string.IsNullOrWhiteSpace(request.TeacherName))
            {
                sb.AppendLine($"- ФИО: {request.TeacherName}");
            }

            if (!string.IsNullOrWhiteSpace(request.TeacherPosition))
            {
                sb.AppendLine($"- Должность: {request.TeacherPosition}");
            }

            if (!string.IsNullOrWhiteSpace(request.TeacherFaculty))
            {
                sb.AppendLine($"- Факультет: {request.TeacherFaculty}");
            }
            sb.AppendLine();
        }

        sb.AppendLine(AcademicGenerationInstructions.Text);
        return sb.ToString();
    }
}

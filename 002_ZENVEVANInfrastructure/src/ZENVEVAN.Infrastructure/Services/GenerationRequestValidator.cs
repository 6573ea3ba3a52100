/*
 * Validates a GenerationRequest in three stages and stops at the first failure. It checks the
 * fields for the chosen operation, then volume consistency through GenerationVolumeRequirements,
 * then scans the title-page fields with InputSanitizer. The single errorMessage string carries the
 * state between stages: empty means no error so far, and each later stage runs only while it is
 * still empty, so the user sees one message at a time. The result is true when the message is
 * still empty at the end.
 */
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Security;
using ZENVEVAN.Core.Services;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Проверка запроса генерации перед отправкой: лимиты полей (GenerationRequestLimits),
/// согласованность объёма (GenerationVolumeRequirements), опасные шаблоны в полях титульного листа (InputSanitizer).
/// </summary>
public sealed class GenerationRequestValidator : IGenerationRequestValidator
{
    public bool Validate(GenerationRequest request, out string errorMessage)
    {
        errorMessage = string.Empty;
        // A null request returns false with a message instead of throwing.
        if (request is null)
        {
            errorMessage = "Запрос не указан.";
            return false;
        }

        switch (request.Operation)
        {
            case GenerationOperation.Solve:
                if (string.IsNullOrWhiteSpace(request.Problem))
                    errorMessage = "Введите условие задачи.";
                else if (request.Problem.Length > GenerationRequestLimits.MaxTextFieldLength)
                    errorMessage = $"Условие задачи не длиннее {GenerationRequestLimits.MaxTextFieldLength} символов.";
                break;
            case GenerationOperation.FragmentRegeneration:
                // The pattern `is null or <= 0` rejects a missing parent id and also zero or
                // negative ids; for example, ParentHistoryId 0 fails here before any length is
                // checked.
                if (request.ParentHistoryId is null or <= 0 || string.IsNullOrWhiteSpace(request.SelectedText))
                    errorMessage = "Выделите фрагмент сохранённой работы.";
                else if (request.SelectionStart < 0 || request.SelectionLength <= 0
                         || request.SelectedText.Length > GenerationRequestLimits.MaxTextFieldLength
                         || request.FragmentInstruction.Length > GenerationRequestLimits.MaxTextFieldLength)
                    errorMessage = "Фрагмент или указание к нему слишком длинные.";
                break;
            default:
                // Для отчёта по практике вместо темы задаётся вид практики.
                var themeless = string.IsNullOrWhiteSpace(request.Theme) && !string.IsNullOrWhiteSpace(request.PracticeKind);
                // Example: with a blank Theme and PracticeKind "production", only the kind and
                // organization lengths are checked and GenerationRequestLimits.TryValidate is
                // skipped; once Theme is filled, the full limit check applies even if PracticeKind
                // is also set.
                if (themeless)
                {
                    if (request.PracticeKind.Length > GenerationRequestLimits.MaxThemeLength
                        || request.PracticeOrganization.Length > GenerationRequestLimits.MaxTextFieldLength)
                        errorMessage = "Вид и база практики слишком длинные.";
                }
                else if (!GenerationRequestLimits.TryValidate(request, out var limitError))
                {
                    errorMessage = limitError;
                }
                break;
        }

        // The volume rules run only when the field checks above produced no message.
        if (errorMessage.Length == 0)
            errorMessage = GenerationVolumeRequirements.InvalidReason(request) ?? string.Empty;

        // Only the seven title-page fields are scanned, and Any stops at the first field that
        // matches a dangerous pattern.
        if (errorMessage.Length == 0 && new[]
            {
                request.StudentName, request.StudentGroup, request.TeacherName, request.TeacherPosition,
                request.CustomUniversityName, request.CustomFacultyName, request.CustomCity
            }.Any(InputSanitizer.ContainsDangerousPatterns))
            errorMessage = "Данные титульного листа содержат недопустимые символы.";

        return errorMessage.Length == 0;
    }
}

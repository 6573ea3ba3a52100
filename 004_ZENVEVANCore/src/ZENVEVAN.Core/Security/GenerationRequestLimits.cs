/*
 * Holds the field-length limits for generation requests and a validator that checks them in a
 * fixed order, returning false with the message of the first rule that fails.
 * MaxGeneratedTextChars is also the upper clamp used by GeneratedTextCap.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Security;

/// <summary>Лимиты полей запроса генерации (клиент и сервер).</summary>
public static class GenerationRequestLimits
{
    public const int MaxThemeLength = 4000;
    public const int MaxTextFieldLength = 8000;
    public const int MaxSourceFiles = 10;
    public const int MaxSourceFilePathLength = 260;

    /// <summary>Максимум символов сгенерированного текста за одну задачу.</summary>
    public const int MaxGeneratedTextChars = 500_000;

    public static bool TryValidate(GenerationRequest? request, out string error)
    {
        error = string.Empty;
        if (request == null)
        {
            error = "Запрос не указан.";
            return false;
        }

        // Theme is the only required field; a whitespace-only theme, or one over 4000 characters,
        // fails.
        if (string.IsNullOrWhiteSpace(request.Theme) || request.Theme.Length > MaxThemeLength)
        {
            error = $"Тема обязательна и не длиннее {MaxThemeLength} символов.";
            return false;
        }

        // Null or empty values pass, and only these six fields are length-checked, each against
        // the shared 8000 limit.
        if (Exceeds(request.RequestText)
            || Exceeds(request.AdditionalInfo)
            || Exceeds(request.Discipline)
            || Exceeds(request.Orientation)
            || Exceeds(request.StudentName)
            || Exceeds(request.TeacherName))
        {
            error = $"Текстовые поля не длиннее {MaxTextFieldLength} символов.";
            return false;
        }

        // When SourceFiles is null the lifted comparison is false, so a missing list passes; 11
        // paths fail here.
        if (request.SourceFiles?.Count > MaxSourceFiles)
        {
            error = $"Не более {MaxSourceFiles} вложений.";
            return false;
        }

        if (request.SourceFiles != null)
        {
            foreach (var path in request.SourceFiles)
            {
                // Each path is checked here only for blankness and length, not for existence.
                if (string.IsNullOrWhiteSpace(path) || path.Length > MaxSourceFilePathLength)
                {
                    error = "Некорректный путь вложения.";
                    return false;
                }
            }
        }

        return true;
    }

    private static bool Exceeds(string? value)
        => !string.IsNullOrEmpty(value) && value.Length > MaxTextFieldLength;
}

/*
 * Field validators that each sanitize input through InputSanitizer, apply checks in a fixed order
 * and return a ValidationResult carrying the sanitized text. Required fields fail first on blank
 * input, then on the allowed-character pattern, then on dangerous patterns or spam-like text.
 * Dangerous-pattern checks run on the raw input, so content the sanitizer strips still causes
 * rejection, while spam checks run on the sanitized text. Failures after the blank check keep the
 * sanitized value so callers can show it.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Security;

/// <summary>
/// Outcome of one validation; on failure, ErrorMessage holds the message text.
/// </summary>
public sealed class ValidationResult
{
    public bool IsValid { get; init; }

    public string SanitizedValue { get; init; } = string.Empty;

    public string? ErrorMessage { get; init; }

    public static ValidationResult Success(string sanitized) =>
        new() { IsValid = true, SanitizedValue = sanitized };

    /// <summary>
    /// The sanitized value defaults to empty, which the blank-input failures rely on.
    /// </summary>
    public static ValidationResult Fail(string message, string sanitized = "") =>
        new() { IsValid = false, ErrorMessage = message, SanitizedValue = sanitized };
}

/// <summary>Проверка полей перед записью в БД и на экране.</summary>
public static partial class ValidationService
{
    /// <summary>
    /// One or more Unicode letters, whitespace, '.' or '-'; digits fail, so "A. B-C" passes and
    /// "A1" is rejected.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\s.\-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex TeacherNameAllowedRegex();

    /// <summary>
    /// Also allows digits and the characters . , - ( ) : ; /, so "Course work (part 1)" passes.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}\s.,\-():;/]+$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkTypeNameAllowedRegex();

    /// <summary>
    /// Built once from the source-generated patterns and reused by every call.
    /// </summary>
    private static readonly Regex TeacherNamePattern = TeacherNameAllowedRegex();
    private static readonly Regex WorkTypeNamePattern = WorkTypeNameAllowedRegex();

    public static ValidationResult ValidateTeacherFullName(string? input)
    {
        var sanitized = InputSanitizer.SanitizeTeacherName(input);
        if (string.IsNullOrWhiteSpace(sanitized))
            return ValidationResult.Fail("ФИО преподавателя обязательно.");

        if (!TeacherNamePattern.IsMatch(sanitized))
            return ValidationResult.Fail("ФИО может содержать только буквы, пробел, точку и дефис.", sanitized);

        if (InputSanitizer.ContainsDangerousPatterns(input) || InputSanitizer.IsSpamLikeText(sanitized))
            return ValidationResult.Fail("ФИО содержит недопустимые символы или шаблон.", sanitized);

        return ValidationResult.Success(sanitized);
    }

    /// <summary>
    /// Optional field: blank input succeeds with the sanitized, possibly empty, value, and the
    /// pattern applies only to non-blank text.
    /// </summary>
    public static ValidationResult ValidateTeacherField(string? input, string fieldLabel)
    {
        var sanitized = InputSanitizer.SanitizeTeacherField(input);
        if (InputSanitizer.ContainsDangerousPatterns(input))
            return ValidationResult.Fail($"{fieldLabel} содержит недопустимые символы.", sanitized);

        if (!string.IsNullOrWhiteSpace(sanitized) && !TeacherNamePattern.IsMatch(sanitized))
            return ValidationResult.Fail(
                $"{fieldLabel} может содержать только буквы, пробел, точку и дефис.",
                sanitized);

        return ValidationResult.Success(sanitized);
    }

    public static ValidationResult ValidateWorkTypeName(string? input)
    {
        var sanitized = InputSanitizer.SanitizeWorkTypeName(input);
        if (string.IsNullOrWhiteSpace(sanitized))
            return ValidationResult.Fail("Название типа работы обязательно.");

        if (!WorkTypeNamePattern.IsMatch(sanitized))
            return ValidationResult.Fail("Название содержит недопустимые символы.", sanitized);

        if (InputSanitizer.ContainsDangerousPatterns(input) || InputSanitizer.IsSpamLikeText(sanitized))
            return ValidationResult.Fail("Название содержит недопустимый шаблон.", sanitized);

        return ValidationResult.Success(sanitized);
    }

    /// <summary>
    /// Only dangerous patterns cause rejection here; a blank structure is accepted.
    /// </summary>
    public static ValidationResult ValidateWorkTypeStructure(string? input)
    {
        var sanitized = InputSanitizer.SanitizeWorkTypeStructure(input);
        if (InputSanitizer.ContainsDangerousPatterns(input))
            return ValidationResult.Fail("Структура содержит недопустимые символы.", sanitized);

        return ValidationResult.Success(sanitized);
    }

    /// <summary>
    /// As with the structure check, only dangerous patterns cause rejection, and empty comments
    /// pass.
    /// </summary>
    public static ValidationResult ValidateModerationComment(string? input)
    {
        var sanitized = InputSanitizer.SanitizeModerationComment(input);
        if (InputSanitizer.ContainsDangerousPatterns(input))
            return ValidationResult.Fail("Комментарий содержит недопустимые символы.", sanitized);

        return ValidationResult.Success(sanitized);
    }

    public static ValidationResult ValidateModerationMessage(string? input)
    {
        var sanitized = InputSanitizer.SanitizeModerationMessage(input);
        if (string.IsNullOrWhiteSpace(sanitized))
            return ValidationResult.Fail("Сообщение не может быть пустым.");

        // Length counts UTF-16 chars after sanitizing, so "abcd" fails and "abcde" passes.
        if (sanitized.Length < 5)
            return ValidationResult.Fail("Сообщение слишком короткое.");

        if (InputSanitizer.ContainsDangerousPatterns(input) || InputSanitizer.IsSpamLikeText(sanitized))
            return ValidationResult.Fail("Сообщение похоже на спам.", sanitized);

        return ValidationResult.Success(sanitized);
    }

    /// <summary>
    /// Sanitized with a maximum length of ValidationLimits.FingerprintMax, then checked only for
    /// presence.
    /// </summary>
    public static ValidationResult ValidateFingerprint(string? input)
    {
        var sanitized = InputSanitizer.SanitizePlainText(input, maxLength: ValidationLimits.FingerprintMax);
        if (string.IsNullOrWhiteSpace(sanitized))
            return ValidationResult.Fail("Fingerprint обязателен.");

        return ValidationResult.Success(sanitized);
    }
}

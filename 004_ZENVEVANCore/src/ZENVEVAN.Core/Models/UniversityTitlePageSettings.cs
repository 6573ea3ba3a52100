/*
 * Carries the chosen university and the custom name, faculty and city for a title page, and copies
 * them to and from work and generation requests. The two From methods normalize input the same
 * way. The two Apply methods write all four fields back, so a round trip keeps the trimmed values.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Models;

/// <summary>University fields for the title page, set before generation.</summary>
public sealed class UniversityTitlePageSettings
{
    public string SelectedUniversity { get; set; } = UniversityCatalog.Default;
    public string UniversityName { get; set; } = string.Empty;
    public string FacultyName { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;

    /// <summary>
    /// For any SelectedUniversity value exactly one of these two flags is true, because the second
    /// negates the first.
    /// </summary>
    public bool IsOtherUniversity => UniversityCatalog.IsOther(SelectedUniversity);

    public bool IsWelreRioUniversity => UniversityCatalog.IsWelreRio(SelectedUniversity);

    public static UniversityTitlePageSettings WelreRioDefault() => new();

    /// <summary>
    /// A null or whitespace selection becomes Default and other text is trimmed, so "  Иной ВУЗ "
    /// gives Other; null custom fields become empty strings.
    /// </summary>
    public static UniversityTitlePageSettings FromWorkRequest(WorkRequest request) =>
        new()
        {
            SelectedUniversity = string.IsNullOrWhiteSpace(request.SelectedUniversity)
                ? UniversityCatalog.Default
                : request.SelectedUniversity.Trim(),
            UniversityName = request.CustomUniversityName ?? string.Empty,
            FacultyName = request.CustomFacultyName ?? string.Empty,
            City = request.CustomCity ?? string.Empty,
        };

    public static UniversityTitlePageSettings FromGenerationRequest(GenerationRequest request) =>
        new()
        {
            SelectedUniversity = string.IsNullOrWhiteSpace(request.SelectedUniversity)
                ? UniversityCatalog.Default
                : request.SelectedUniversity.Trim(),
            UniversityName = request.CustomUniversityName ?? string.Empty,
            FacultyName = request.CustomFacultyName ?? string.Empty,
            City = request.CustomCity ?? string.Empty,
        };

    /// <summary>
    /// Overwrites all four request fields unconditionally, even with empty strings.
    /// </summary>
    public void ApplyToWorkRequest(WorkRequest request)
    {
        request.SelectedUniversity = SelectedUniversity;
        request.CustomUniversityName = UniversityName;
        request.CustomFacultyName = FacultyName;
        request.CustomCity = City;
    }

    public void ApplyToGenerationRequest(GenerationRequest request)
    {
        request.SelectedUniversity = SelectedUniversity;
        request.CustomUniversityName = UniversityName;
        request.CustomFacultyName = FacultyName;
        request.CustomCity = City;
    }
}

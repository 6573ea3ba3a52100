namespace ZENVEVAN.Core.Models;

/// <summary>
/// All text fields default to empty rather than null.
/// </summary>
public class WorkRequest
{
    /// <summary>
    /// Student-selected work type.
    /// </summary>
    public string WorkType { get; set; } = string.Empty;

    /// <summary>
    /// Optional discipline / subject area (e.g. «Макроэкономика»). Empty is allowed.
    /// </summary>
    public string Discipline { get; set; } = string.Empty;

    /// <summary>
    /// The work's theme.
    /// </summary>
    public string Theme { get; set; } = string.Empty;

    public string Orientation { get; set; } = string.Empty;

    /// <summary>
    /// Student's free-text request describing the task.
    /// </summary>
    public string RequestText { get; set; } = string.Empty;

    /// <summary>
    /// Format or list of sections (optional).
    /// </summary>
    public string AdditionalInfo { get; set; } = string.Empty;

    /// <summary>
    /// Concatenated text extracted from files attached by the student.
    /// </summary>
    public string AttachedFilesContent { get; set; } = string.Empty;

    /// <summary>
    /// UniversityTitlePageSettings copies this and the three Custom fields in and out, so a rename
    /// here must be made there too.
    /// </summary>
    public string SelectedUniversity { get; set; } = UniversityCatalog.Default;

    public string CustomUniversityName { get; set; } = string.Empty;

    public string CustomFacultyName { get; set; } = string.Empty;

    public string CustomCity { get; set; } = string.Empty;

    /// <summary>Вид практики (для отчёта по практике вместо темы).</summary>
    public string PracticeKind { get; set; } = string.Empty;

    /// <summary>База практики.</summary>
    public string PracticeOrganization { get; set; } = string.Empty;

    /// <summary>Указывать тему на титульном листе.</summary>
    public bool IncludeTopicOnTitlePage { get; set; } = true;
}

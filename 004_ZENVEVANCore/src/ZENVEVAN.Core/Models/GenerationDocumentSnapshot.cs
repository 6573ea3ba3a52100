/*
 * Copies the inputs of one generation request into a serializable snapshot that also has room for
 * a review, review and validated DOCX bytes, and a document inspection. FromRequest copies the
 * request field by field, taking Requirements from RequestText. ToStudent and ToTeacher rebuild
 * Student and Teacher objects from the flattened name, group, direction, position and faculty
 * fields.
 */
using System.Text.Json.Serialization;
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Models;

public sealed class GenerationDocumentSnapshot
{
    /// <summary>
    /// Left out of serialized JSON when null, as are ValidatedDocx and DocumentInspection below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetPhysicalPages { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string StudentGroup { get; set; } = string.Empty;
    public string StudentDirection { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public string TeacherPosition { get; set; } = string.Empty;
    public string TeacherFaculty { get; set; } = string.Empty;
    /// <summary>
    /// Only a default; FromRequest overwrites it with the request's SelectedUniversity.
    /// </summary>
    public string SelectedUniversity { get; set; } = "СПбГЭУ";
    public string CustomUniversityName { get; set; } = string.Empty;
    public string CustomFacultyName { get; set; } = string.Empty;
    public string CustomCity { get; set; } = string.Empty;
    public string PracticeKind { get; set; } = string.Empty;
    public string PracticeOrganization { get; set; } = string.Empty;
    public GenerationOperation Operation { get; set; }
    public string Problem { get; set; } = string.Empty;
    public string DetailLevel { get; set; } = "normal";
    public string Requirements { get; set; } = string.Empty;
    public GenerationReview? Review { get; set; }
    /// <summary>
    /// FromRequest sets none of the review fields, so they stay null until assigned after creation.
    /// </summary>
    public byte[]? ReviewDocx { get; set; }
    public int? ReviewDocxVersion { get; set; }
    public string? ReviewDocxHash { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? ValidatedDocx { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentInspectionResult? DocumentInspection { get; set; }

    public int? ParentHistoryId { get; set; }
    public int SelectionStart { get; set; }
    public int SelectionLength { get; set; }

    public static GenerationDocumentSnapshot FromRequest(GenerationRequest request) => new()
    {
        TargetPhysicalPages = request.TargetPhysicalPages,
        StudentName = request.StudentName,
        StudentGroup = request.StudentGroup,
        StudentDirection = request.StudentDirection,
        TeacherName = request.TeacherName,
        TeacherPosition = request.TeacherPosition,
        TeacherFaculty = request.TeacherFaculty,
        SelectedUniversity = request.SelectedUniversity,
        CustomUniversityName = request.CustomUniversityName,
        CustomFacultyName = request.CustomFacultyName,
        CustomCity = request.CustomCity,
        PracticeKind = request.PracticeKind,
        PracticeOrganization = request.PracticeOrganization,
        Operation = request.Operation,
        Problem = request.Problem,
        DetailLevel = request.DetailLevel,
        Requirements = request.RequestText,
        ParentHistoryId = request.ParentHistoryId,
        SelectionStart = request.SelectionStart,
        SelectionLength = request.SelectionLength
    };

    /// <summary>
    /// Builds a new Student on every call from the flattened fields.
    /// </summary>
    public Student ToStudent() => new()
    {
        FullName = StudentName,
        Group = StudentGroup,
        Direction = StudentDirection
    };

    public Teacher ToTeacher() => new()
    {
        FullName = TeacherName,
        Position = TeacherPosition,
        Faculty = TeacherFaculty
    };
}

/*
 * Produces the placeholder-to-value map used to fill a title page, choosing between two layouts by
 * TitlePageKind. WelreRio takes institution text from an optional TitlePageTemplate, using a
 * default-constructed one when none is given, and takes the faculty from the teacher. CustomBase
 * takes university, faculty and city from UniversityTitlePageSettings. Both read theme,
 * discipline, group and names from the student, teacher and request.
 */
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Services;

public static class TitlePagePlaceholderBuilder
{
    public static Dictionary<string, string> Build(
        TitlePageKind kind,
        Student student,
        Teacher teacher,
        WorkRequest request,
        TitlePageTemplate? welreRioTemplate,
        UniversityTitlePageSettings universitySettings)
    {
        // Any other kind value, such as an undefined integer cast to the enum, throws
        // ArgumentOutOfRangeException.
        return kind switch
        {
            TitlePageKind.WelreRio => BuildWelreRio(student, teacher, request, welreRioTemplate),
            TitlePageKind.CustomBase => BuildCustomBase(student, teacher, request, universitySettings),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный шаблон титульного листа.")
        };
    }

    private static Dictionary<string, string> BuildWelreRio(
        Student student,
        Teacher teacher,
        WorkRequest request,
        TitlePageTemplate? template)
    {
        if (template == null)
        {
            template = new TitlePageTemplate();
        }

        // Nullable group, direction, theme and discipline become empty strings; other values are
        // passed through as they are.
        var group = student.Group ?? string.Empty;
        var direction = student.Direction ?? string.Empty;

        // Keys are matched exactly because the default dictionary comparer is case-sensitive, so
        // the group is stored under both spellings of the referral key as well as {GROUP}, and the
        // direction under two keys.
        return new Dictionary<string, string>
        {
            ["{MINISTRY}"] = template.Ministry,
            ["{UNIVERSITY}"] = template.University,
            ["{CITY}"] = template.City,
            ["{REPORT_LABEL}"] = template.ReportLabel,
            ["{FACULTY}"] = teacher.Faculty,
            ["{DIRECTION}"] = direction,
            ["{THEME}"] = request.Theme ?? string.Empty,
            ["{DISCIPLINE}"] = request.Discipline ?? string.Empty,
            ["{STUDENT_NAME}"] = student.FullName,
            ["{GROUP}"] = group,
            ["{Referral number}"] = group,
            ["{Referral Number}"] = group,
            ["{TEACHER_NAME}"] = teacher.FullName,
            ["{TEACHER_POSITION}"] = teacher.Position,
            ["{WORK_TYPE}"] = request.WorkType,
            ["{STUDENT_DIRECTION}"] = direction
        };
    }

    private static Dictionary<string, string> BuildCustomBase(
        Student student,
        Teacher teacher,
        WorkRequest request,
        UniversityTitlePageSettings settings)
    {
        return new Dictionary<string, string>
        {
            ["{UNIVERSITY_NAME}"] = settings.UniversityName,
            ["{FACULTY_NAME}"] = settings.FacultyName,
            ["{DISCIPLINE}"] = request.Discipline ?? string.Empty,
            ["{THEME}"] = request.Theme ?? string.Empty,
            ["{GROUP}"] = student.Group ?? string.Empty,
            ["{STUDENT_NAME}"] = student.FullName,
            ["{TEACHER_NAME}"] = teacher.FullName,
            ["{TEACHER_POSITION}"] = teacher.Position,
            ["{CITY}"] = settings.City
        };
    }
}

/*
 * Builds title page data from a student, a teacher and an optional work request. The result is
 * either a document context, with optional university settings, or a placeholder dictionary built
 * directly or from a given template.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Контекст титульной страницы (шаблон + плейсхолдеры).</summary>
public interface ITitlePageService
{
    TitlePageDocumentContext CreateDocumentContext(
        Student student,
        Teacher teacher,
        WorkRequest? request,
        UniversityTitlePageSettings? settings = null);

    Dictionary<string, string> Build(Student student, Teacher teacher, WorkRequest? request);

    Dictionary<string, string> BuildFromTemplate(
        Student student,
        Teacher teacher,
        WorkRequest? request,
        TitlePageTemplate template);
}

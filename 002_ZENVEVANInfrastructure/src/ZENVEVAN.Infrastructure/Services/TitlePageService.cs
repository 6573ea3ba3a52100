/*
 * Builds title-page placeholders for a student, teacher and work request by choosing a template
 * kind and filling in values through TitlePagePlaceholderBuilder. CreateDocumentContext derives
 * settings from the request when none are given and asks the resolver for the template definition.
 * It loads a JSON template from the application's Resources folder only for the WelreRio kind.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Сервис для работы с титульными листами
/// </summary>
public class TitlePageService : ITitlePageService
{
    private readonly ITitlePageTemplateResolver _templateResolver;

    public TitlePageService(ITitlePageTemplateResolver templateResolver)
    {
        _templateResolver = templateResolver;
    }

    public TitlePageDocumentContext CreateDocumentContext(
        Student student,
        Teacher teacher,
        WorkRequest request,
        UniversityTitlePageSettings? settings = null)
    {
        // When no settings are passed they are derived from the request, so Build always uses
        // request-derived settings.
        settings ??= UniversityTitlePageSettings.FromWorkRequest(request);
        var definition = _templateResolver.Resolve(settings);
        // Any other kind gets a null template, and the builder works without one.
        var template = definition.Kind == TitlePageKind.WelreRio
            ? LoadWelreRioTemplate()
            : null;

        var placeholders = TitlePagePlaceholderBuilder.Build(
            definition.Kind,
            student,
            teacher,
            request,
            template,
            settings);

        return new TitlePageDocumentContext
        {
            Template = definition,
            Placeholders = placeholders
        };
    }

    public Dictionary<string, string> Build(Student student, Teacher teacher, WorkRequest request) =>
        CreateDocumentContext(student, teacher, request, null).Placeholders;

    /// <summary>
    /// Skips the resolver entirely: the kind is fixed to WelreRio, default WelreRio settings are
    /// used, and the caller's template is applied.
    /// </summary>
    public Dictionary<string, string> BuildFromTemplate(
        Student student,
        Teacher teacher,
        WorkRequest request,
        TitlePageTemplate template) =>
        TitlePagePlaceholderBuilder.Build(
            TitlePageKind.WelreRio,
            student,
            teacher,
            request,
            template,
            UniversityTitlePageSettings.WelreRioDefault());

    private static TitlePageTemplate LoadWelreRioTemplate()
    {
        var templatePath = Path.Combine(
            AppContext.BaseDirectory,
            "Resources",
            "title-page-template.json");

        return TitlePageTemplate.LoadFromJson(templatePath);
    }
}

using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Сервис шаблонов для генерации промптов и применения структур работы.
/// </summary>
public interface ITemplateService
{
    #region Методы
    List<string> GetAvailableTemplates();
    string ApplyTemplate(string templateName, WorkRequest request,
        Student student, Teacher teacher, List<string> structure);
    /// <summary>
    /// Attached file contents arrive as one combined string, not one per file.
    /// </summary>
    string BuildPrompt(string theme, string workType, string attachedFilesContent);
    #endregion
}

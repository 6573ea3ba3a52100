using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Выбирает шаблон титульной страницы по настройкам университета.
/// </summary>
public interface ITitlePageTemplateResolver
{
    /// <summary>
    /// The return type is non-nullable, so every settings value must map to a definition.
    /// </summary>
    TitlePageTemplateDefinition Resolve(UniversityTitlePageSettings settings);
}

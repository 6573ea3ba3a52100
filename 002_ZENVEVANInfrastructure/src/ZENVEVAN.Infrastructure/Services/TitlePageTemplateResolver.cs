/*
 * Maps title-page settings to a template definition. Other universities get the custom base
 * document and every remaining case gets the WelreRio document, each paired with its resource file
 * name.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class TitlePageTemplateResolver : ITitlePageTemplateResolver
{
    public const string WelreRioTemplateFileName = "Titul.docx";
    public const string CustomBaseTemplateFileName = "titul_base.docx";

    public TitlePageTemplateDefinition Resolve(UniversityTitlePageSettings settings)
    {
        // IsOtherUniversity is the only setting consulted, so nothing else in settings affects the
        // result.
        if (settings.IsOtherUniversity)
        {
            return new TitlePageTemplateDefinition
            {
                Kind = TitlePageKind.CustomBase,
                ResourceFileName = CustomBaseTemplateFileName
            };
        }

        return new TitlePageTemplateDefinition
        {
            Kind = TitlePageKind.WelreRio,
            ResourceFileName = WelreRioTemplateFileName
        };
    }
}

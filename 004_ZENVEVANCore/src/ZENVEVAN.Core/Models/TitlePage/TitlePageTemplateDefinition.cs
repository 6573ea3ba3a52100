namespace ZENVEVAN.Core.Models;

/// <summary>
/// Logical title-page template identified by its kind and resource file name.
/// </summary>
public sealed class TitlePageTemplateDefinition
{
    public TitlePageKind Kind
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to empty rather than null, so a bare definition names no resource.
    /// </summary>
    public string ResourceFileName
    {
        get;
        init;
    } = string.Empty;
}

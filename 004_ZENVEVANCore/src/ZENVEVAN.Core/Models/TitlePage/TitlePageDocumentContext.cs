namespace ZENVEVAN.Core.Models;

/// <summary>
/// Data needed to apply a title page to a document.
/// </summary>
public sealed class TitlePageDocumentContext
{
    /// <summary>
    /// Both properties default to empty instances, so neither is null after construction unless an
    /// initializer passes null.
    /// </summary>
    public TitlePageTemplateDefinition Template
    {
        get;
        init;
    } = new();

    /// <summary>
    /// Replacement map for placeholders, e.g.
    /// <c>Placeholders["TITLE"] = "Название работы"</c>.
    /// </summary>
    public Dictionary<string, string> Placeholders
    {
        get;
        init;
    } = [];
}

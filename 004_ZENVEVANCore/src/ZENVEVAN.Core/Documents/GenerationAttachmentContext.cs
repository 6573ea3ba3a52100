/*
 * Joins attachment texts into one context string with a blank-line and horizontal-rule separator.
 * It rejects more attachments than the request limit allows, or material over the 10 MB byte
 * limit.
 */
namespace ZENVEVAN.Core.Documents;

public sealed record GenerationAttachmentContext(string Text, bool UsesExcerpts, int SourceCount)
{
    public const string Separator = "\n\n---\n\n";
    public const string ExcerptHint = "Материалы передаются полностью в пределах 10 МБ.";

    public static GenerationAttachmentContext Compose(IReadOnlyList<string> texts)
    {
        if (texts.Count > Security.GenerationRequestLimits.MaxSourceFiles)
        {
            throw new InvalidOperationException("Не более 10 вложений.");
        }
        // The separate texts are summed first. The joined text adds 7 separator bytes per gap,
        // e.g. 14 bytes for three texts, so it is measured again after joining.
        if (texts.Sum(GenerationMaterialLimits.Utf8Bytes) > GenerationMaterialLimits.MaxBytes)
        {
            throw new InvalidOperationException("Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.");
        }
        // An empty list yields an empty context with zero sources and skips the join.
        if (texts.Count == 0)
        {
            return new GenerationAttachmentContext(string.Empty, false, 0);
        }
        var combined = string.Join(Separator, texts);
        if (GenerationMaterialLimits.Utf8Bytes(combined) > GenerationMaterialLimits.MaxBytes)
        {
            throw new InvalidOperationException("Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.");
        }
        // UsesExcerpts is false in every result Compose returns.
        return new GenerationAttachmentContext(combined, false, texts.Count);
    }
}

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Результат задачи «Резюме и cover letter».</summary>
public sealed class ResumeResult
{
    /// <summary>
    /// May be null, unlike the Markdown properties, which start as empty strings.
    /// </summary>
    public ResumeStructured? Structured { get; set; }

    /// <summary>Полное резюме в Markdown.</summary>
    public string ResumeMarkdown { get; set; } = string.Empty;

    /// <summary>Сопроводительное письмо в Markdown.</summary>
    public string CoverLetterMarkdown { get; set; } = string.Empty;
}

namespace ZENVEVAN.Core.Options;

/// <summary>
/// Платформа «Ассистент» поверх существующей экосистемы (документы, защита, практика, книги).
/// </summary>
public sealed class AssistantOptions
{
    public const string SectionName = "Assistant";

    /// <summary>Включить платформу ассистента в desktop и API.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Every flag below defaults to false, so features stay off even while Enabled is true.
    /// </summary>
    public AssistantFeatureFlags Features { get; set; } = new();

    /// <summary>Срок хранения сессий ассистента на сервере (дни).</summary>
    public int HistoryRetentionDays { get; set; } = 14;
}

public sealed class AssistantFeatureFlags
{
    /// <summary>
    /// All flags default to false when configuration omits them.
    /// </summary>
    public bool DocumentAnalysis { get; set; }
    public bool DefensePrep { get; set; }
    public bool PracticePack { get; set; }

    public bool Exam { get; set; }
    public bool Resume { get; set; }
    public bool Interview { get; set; }
    public bool Presentation { get; set; }
    public bool KnowledgeBase { get; set; }
    public bool Mentor { get; set; }
}

namespace ZENVEVAN.Core.DTO.Knowledge;

/// <summary>Режим ответа по базе знаний.</summary>
public enum KnowledgeAnswerMode
{
    Brief,
    Detailed,
    /// <summary>
    /// Concise is the same value as Brief (0), not a third mode.
    /// </summary>
    Concise = Brief
}

/*
 * Defines the data for knowledge collections: creating a collection and adding a document as a
 * title plus plain text. It also covers listing collections and documents, and asking a question
 * that returns an answer with scored source snippets and the ballots charged.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed class CreateKnowledgeCollectionRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class KnowledgeCollectionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DocumentCount { get; set; }
}

public sealed class AddKnowledgeDocumentRequest
{
    public string Title { get; set; } = string.Empty;
    public string PlainText { get; set; } = string.Empty;
}

public sealed class KnowledgeDocumentDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int CharCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class KnowledgeSearchResultItem
{
    public Guid DocumentId { get; set; }
    public string DocumentTitle { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
    public double Score { get; set; }
    /// <summary>Фрагмент источника (библиотека источников); null — для базы знаний.</summary>
    public Guid? FragmentId { get; set; }
    /// <summary>
    /// FragmentIndex, PageNumber and Section are nullable like FragmentId, so a result item without
    /// fragment data can leave them all unset.
    /// </summary>
    public int? FragmentIndex { get; set; }
    public int? PageNumber { get; set; }
    public string? Section { get; set; }
}

public sealed class KnowledgeQueryRequest
{
    public string Question { get; set; } = string.Empty;
    public KnowledgeAnswerMode AnswerMode { get; set; }
}

public sealed class KnowledgeQueryResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string Answer { get; set; } = string.Empty;
    public IReadOnlyList<KnowledgeSearchResultItem> Sources { get; set; } = Array.Empty<KnowledgeSearchResultItem>();
    /// <summary>
    /// ChargedBallots is not nullable, so a failed query still reports a number, which is 0 when
    /// unset.
    /// </summary>
    public int ChargedBallots { get; set; }
}

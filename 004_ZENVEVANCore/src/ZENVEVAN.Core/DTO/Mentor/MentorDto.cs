/*
 * Carries mentor chat traffic: a request names an optional thread and quick action along with the
 * message. The response returns the thread id, the user and assistant messages, and the ballots
 * charged, and study-plan, profile and thread shapes sit alongside.
 */
namespace ZENVEVAN.Core.DTO.Mentor;

public sealed class MentorChatRequest
{
    /// <summary>
    /// ThreadId is nullable in the request but not in the response, so a request may omit it while
    /// the response always carries a Guid.
    /// </summary>
    public Guid? ThreadId { get; set; }
    public string? QuickAction { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class MentorChatResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid ThreadId { get; set; }
    /// <summary>
    /// Both message properties start as new instances, so neither is null on a freshly built
    /// response.
    /// </summary>
    public MentorMessageDto UserMessage { get; set; } = new();
    public MentorMessageDto AssistantMessage { get; set; } = new();
    public int ChargedBallots { get; set; }
}

public sealed class MentorPlanRequest
{
    public string Goal { get; set; } = string.Empty;
    /// <summary>
    /// Weeks defaults to 4 when the caller omits it.
    /// </summary>
    public int Weeks { get; set; } = 4;
}

public sealed class MentorPlanResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string PlanMarkdown { get; set; } = string.Empty;
    public int ChargedBallots { get; set; }
}

public sealed class MentorProfileDto
{
    public string University { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Disciplines { get; set; } = string.Empty;
}

public sealed class MentorThreadDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

public sealed class MentorMessageDto
{
    /// <summary>"user" или "assistant".</summary>
    public string Role { get; set; } = "assistant";
    public string Content { get; set; } = string.Empty;
}

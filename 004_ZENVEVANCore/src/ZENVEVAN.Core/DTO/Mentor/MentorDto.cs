namespace ZENVEVAN.Core.DTO.Mentor;

public sealed class MentorChatRequest
{
    public Guid? ThreadId { get; set; }
    public string? QuickAction { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class MentorChatResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid ThreadId { get; set; }
    public MentorMessageDto UserMessage { get; set; } = new();
    public MentorMessageDto AssistantMessage { get; set; } = new();
    public int ChargedBallots { get; set; }
}

public sealed class MentorPlanRequest
{
    public string Goal { get; set; } = string.Empty;
    public int Weeks { get; set; } = 4;
}

public sealed class MentorPlanResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string PlanMarkdown { get; set; } = string.Empty;
    public int ChargedBallots { get; set; }
}

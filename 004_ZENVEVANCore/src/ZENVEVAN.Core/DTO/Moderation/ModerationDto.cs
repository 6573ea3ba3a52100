namespace ZENVEVAN.Core.DTO.Moderation;

public class SubmitModerationMessageRequest
{
    public string Type { get; set; } = "Feedback";
    public string Message { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? UserFingerprint { get; set; }
}

public class ApproveTeacherSuggestionRequest
{
    public string? ReviewerComment { get; set; }
    public int? MergeIntoTeacherId { get; set; }
}

public class ApproveWorkTypeSuggestionRequest
{
    public string? ReviewerComment { get; set; }
    public string? Name { get; set; }
    public string? Structure { get; set; }
}

public class RejectSuggestionRequest
{
    public string? ReviewerComment { get; set; }
}

public class MergeTeacherSuggestionRequest
{
    public int TargetTeacherId { get; set; }
    public string? ReviewerComment { get; set; }
}

public class ModerationStatisticsDto
{
    public int PendingTeachers { get; set; }
    public int PendingWorkTypes { get; set; }
    public int PendingMessages { get; set; }
    public int ApprovedToday { get; set; }
    public int RejectedToday { get; set; }
    public int BlockedClients { get; set; }
}

public class SubmitSuggestionResponse
{
    public long Id { get; set; }
    public string Status { get; set; } = "Pending";
}

public class ResolveMessageRequest
{
    public string? Reply { get; set; }
}

public class UserFeedbackDto
{
    public IReadOnlyList<UserModerationMessageDto> Messages { get; set; } = Array.Empty<UserModerationMessageDto>();
    public IReadOnlyList<UserSuggestionStatusDto> Suggestions { get; set; } = Array.Empty<UserSuggestionStatusDto>();
}

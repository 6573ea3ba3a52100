/*
 * Defines the shapes of the moderation flow. Users submit feedback messages and teacher or
 * work-type suggestions, moderators approve, reject or merge them and reply to messages, and users
 * read back the state of each. Status, type and kind fields are plain strings with defaults rather
 * than enums, so any text a producer writes passes through unchanged. Unlike the sealed DTOs in
 * the other files, none of these classes is sealed.
 */
namespace ZENVEVAN.Core.DTO.Moderation;

public class SubmitModerationMessageRequest
{
    /// <summary>
    /// Type defaults to "Feedback" when the client omits it.
    /// </summary>
    public string Type { get; set; } = "Feedback";
    public string Message { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? UserFingerprint { get; set; }
}

public class ApproveTeacherSuggestionRequest
{
    public string? ReviewerComment { get; set; }
    /// <summary>
    /// MergeIntoTeacherId is optional on approval, whereas MergeTeacherSuggestionRequest takes
    /// TargetTeacherId as a plain int that is 0 when unset.
    /// </summary>
    public int? MergeIntoTeacherId { get; set; }
}

public class ApproveWorkTypeSuggestionRequest
{
    public string? ReviewerComment { get; set; }
    /// <summary>
    /// Name and Structure are nullable, so an approval request may omit them.
    /// </summary>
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

/// <summary>
/// All six counters are ints that read 0 when unset.
/// </summary>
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
    /// <summary>
    /// Id is a long, like the ids of UserModerationMessageDto and UserSuggestionStatusDto, while
    /// teacher ids in this file are int.
    /// </summary>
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

public class SubmitTeacherSuggestionRequest
{
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string Faculty { get; set; } = string.Empty;
    public string University { get; set; } = string.Empty;
    /// <summary>
    /// ClientVersion, UserFingerprint and Source are optional metadata and may be null.
    /// </summary>
    public string? ClientVersion { get; set; }
    public string? UserFingerprint { get; set; }
    public string? Source { get; set; }
}

public class SubmitWorkTypeSuggestionRequest
{
    public string Name { get; set; } = string.Empty;
    public string Structure { get; set; } = string.Empty;
    public string? ModerationComment { get; set; }
    public string? ClientVersion { get; set; }
    public string? UserFingerprint { get; set; }
}

public class SimilarTeacherDto
{
    public int TeacherId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string Faculty { get; set; } = string.Empty;
    public string University { get; set; } = string.Empty;
    /// <summary>Сходство ФИО в процентах (сравнивается с ModerationOptions.SimilarityThreshold).</summary>
    public int Similarity { get; set; }
}

/// <summary>Обращение пользователя и ответ модератора (GET /api/suggestions/feedback).</summary>
public class UserModerationMessageDto
{
    public long Id { get; set; }
    public string Type { get; set; } = "Feedback";
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = "New";
    public string? ModeratorReply { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// RepliedAt and ModeratorReply are both nullable and stay null until a reply is recorded on
    /// the object.
    /// </summary>
    public DateTime? RepliedAt { get; set; }
}

/// <summary>Состояние предложения пользователя; Kind — "Teacher" или "WorkType".</summary>
public class UserSuggestionStatusDto
{
    public long Id { get; set; }
    public string Kind { get; set; } = "Teacher";
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public string? ReviewerComment { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
}

/*
 * Defines the request and response shapes for assistant tasks. These cover estimating and running
 * a task priced in ballots, file uploads, a ping with feature flags, and paged session history
 * with artifacts. They also hold the typed inputs and results for defense prep, document analysis,
 * exams, interviews, practice packs and presentations. The classes hold data only, so their
 * property defaults decide what a consumer sees when a field is never set: collections start as
 * empty arrays and JSON payload strings start as "{}". AssistantSessionDetailDto extends
 * AssistantSessionDto, so a detail response carries every summary field plus payloads and
 * artifacts.
 */
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>
/// InputCharCount is nullable, so an omitted count stays distinguishable from a count of zero.
/// </summary>
public sealed class AssistantEstimateRequest
{
    public AssistantTaskType TaskType { get; set; }
    public int? InputCharCount { get; set; }
    /// <summary>
    /// Defaults to the text of an empty JSON object rather than null or an empty string, so a
    /// request with no input still holds parseable JSON.
    /// </summary>
    public string InputJson { get; set; } = "{}";
}

public sealed class AssistantEstimateResponse
{
    /// <summary>
    /// TaskType is a string here while the requests use the AssistantTaskType enum, so the response
    /// carries whatever text the producer writes.
    /// </summary>
    public string TaskType { get; set; } = string.Empty;
    /// <summary>
    /// Nothing in this class keeps EstimatedBallots at or below MaxBallots; both are 0 when unset.
    /// </summary>
    public int EstimatedBallots { get; set; }
    public int MaxBallots { get; set; }
    public bool IncludedInSubscription { get; set; }
}

public sealed class AssistantRunRequest
{
    public AssistantTaskType TaskType { get; set; }
    public int? InputCharCount { get; set; }
    public string InputJson { get; set; } = "{}";
    /// <summary>
    /// Optional link to an earlier session; null leaves the run unlinked.
    /// </summary>
    public Guid? RelatedSessionId { get; set; }
}

/// <summary>
/// Success and Status are separate fields with no rule here tying them together, and OutputJson and
/// ErrorMessage are each nullable, so a consumer has to check them independently.
/// </summary>
public sealed class AssistantRunResponse
{
    public bool Success { get; set; }
    public Guid? SessionId { get; set; }
    public string? OutputJson { get; set; }
    public AssistantSessionStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class AssistantUploadResponse
{
    public Guid UploadId { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public int CharCount { get; set; }
    /// <summary>
    /// TextPreview may be null, while CharCount is a plain int that reads 0 when unset.
    /// </summary>
    public string? TextPreview { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public sealed class AssistantPingResponse
{
    public bool Ok { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Version falls back to a fixed label, so a ping response built without setting it still
    /// reports one.
    /// </summary>
    public string Version { get; set; } = "foundation";
    /// <summary>
    /// Features is nullable, so the flag set can be left out of the response; when present, each
    /// flag is false until set.
    /// </summary>
    public AssistantFeatureFlagsDto? Features { get; set; }
}

public sealed class AssistantFeatureFlagsDto
{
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

/// <summary>
/// Left unsealed because AssistantSessionDetailDto derives from it. ActualBallots and CompletedAt
/// are nullable while EstimatedBallots and CreatedAt are not, so a session can report an estimate
/// and a start time with no actual charge or end time.
/// </summary>
public class AssistantSessionDto
{
    public Guid Id { get; set; }
    public AssistantTaskType TaskType { get; set; }
    public AssistantSessionStatus Status { get; set; }
    public string Title { get; set; } = string.Empty;
    public int EstimatedBallots { get; set; }
    public int? ActualBallots { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public sealed class AssistantSessionsPageDto
{
    /// <summary>
    /// Nothing here ties TotalCount, Page or PageSize to Items.Count; each is set on its own.
    /// </summary>
    public IReadOnlyList<AssistantSessionDto> Items { get; set; } = Array.Empty<AssistantSessionDto>();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
}

public sealed class AssistantArtifactDto
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class AssistantSessionDetailDto : AssistantSessionDto
{
    public string InputJson { get; set; } = "{}";
    public string? OutputJson { get; set; }
    public Guid? RelatedSessionId { get; set; }
    public IReadOnlyList<AssistantArtifactDto> Artifacts { get; set; } = Array.Empty<AssistantArtifactDto>();
}

/// <summary>
/// Every source field is nullable (upload, plain text, earlier session, history entry), and this
/// class neither requires one nor chooses between them when several are set.
/// </summary>
public sealed class DefensePrepRequest
{
    public Guid? UploadId { get; set; }
    public string? PlainText { get; set; }
    public string? FileName { get; set; }
    public Guid? SourceSessionId { get; set; }
    public int? GenerationHistoryId { get; set; }
    public string? Discipline { get; set; }
    public string? WorkType { get; set; }
}

public sealed class DefensePrepResult
{
    /// <summary>
    /// Questions and Answers are two independent lists, and nothing here enforces equal length or
    /// pairing by index.
    /// </summary>
    public IReadOnlyList<string> Questions { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Answers { get; set; } = Array.Empty<string>();
    public string Speech1Min { get; set; } = string.Empty;
    public string Speech3Min { get; set; } = string.Empty;
    public string DefenseSpeech { get; set; } = string.Empty;
}

/// <summary>
/// Uses the same optional upload-or-text source pair as DefensePrepRequest, without the session and
/// history sources.
/// </summary>
public sealed class DocumentAnalysisRequest
{
    public Guid? UploadId { get; set; }
    public string? PlainText { get; set; }
    public string? FileName { get; set; }
}

public sealed class DocumentAnalysisResult
{
    public string Summary { get; set; } = string.Empty;
    public IReadOnlyList<string> Thesis { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Strengths { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Weaknesses { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Remarks { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Suggestions { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> TeacherQuestions { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Generic envelope for typed task results. Result is nullable and independent of Success, and
/// ChargedBallots is kept apart from EstimatedBallots so a caller can compare the charge with the
/// estimate.
/// </summary>
public sealed class AssistantTaskResult<T>
{
    public bool Success { get; set; }
    public Guid? SessionId { get; set; }
    public T? Result { get; set; }
    public string? ErrorMessage { get; set; }
    public int ChargedBallots { get; set; }
    public int EstimatedBallots { get; set; }
}

/// <summary>
/// A request that sets nothing asks for the All formats value with 20 tickets, 30 test items, 40
/// flashcards and 15 open questions. FileName has a fixed default, so a plain-text request still
/// has a name.
/// </summary>
public sealed class ExamRequest
{
    public Guid? UploadId { get; set; }
    public string? PlainText { get; set; }
    public string FileName { get; set; } = "exam-material.txt";
    public ExamFormatFlags Formats { get; set; } = ExamFormatFlags.All;
    public int TicketCount { get; set; } = 20;
    public int TestCount { get; set; } = 30;
    public int FlashcardCount { get; set; } = 40;
    public int OpenQuestionCount { get; set; } = 15;
}

public sealed class ExamTestItem
{
    public string Question { get; set; } = string.Empty;
    public IReadOnlyList<string> Options { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Nothing in this class checks CorrectIndex against the number of Options; an unset value is
    /// 0.
    /// </summary>
    public int CorrectIndex { get; set; }
}

public sealed class ExamTicketItem
{
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}

public sealed class ExamFlashcardItem
{
    public string Front { get; set; } = string.Empty;
    public string Back { get; set; } = string.Empty;
}

public sealed class ExamOpenQuestionItem
{
    public string Question { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
}

public sealed class ExamResult
{
    public IReadOnlyList<ExamTicketItem> Tickets { get; set; } = Array.Empty<ExamTicketItem>();
    public IReadOnlyList<ExamTestItem> Tests { get; set; } = Array.Empty<ExamTestItem>();
    public IReadOnlyList<ExamFlashcardItem> Flashcards { get; set; } = Array.Empty<ExamFlashcardItem>();
    public IReadOnlyList<ExamOpenQuestionItem> OpenQuestions { get; set; } = Array.Empty<ExamOpenQuestionItem>();
}

public sealed class InterviewStartRequest
{
    public InterviewTrack Track { get; set; }
    /// <summary>
    /// Level defaults to Middle and QuestionCount to 10, while Track and Mode fall back to their
    /// enums' zero values when unset.
    /// </summary>
    public InterviewLevel Level { get; set; } = InterviewLevel.Middle;
    public InterviewMode Mode { get; set; }
    public string? CustomTrack { get; set; }
    public string? TrackContext { get; set; }
    public int QuestionCount { get; set; } = 10;
}

public sealed class InterviewMessage
{
    /// <summary>"assistant" (вопрос/оценка) или "user" (ответ).</summary>
    public string Role { get; set; } = "assistant";
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// ReferenceAnswer is optional and may stay null on any message.
    /// </summary>
    public string? ReferenceAnswer { get; set; }
}

/// <summary>
/// Messages is a mutable List, unlike the read-only lists elsewhere in this file, so a holder can
/// append turns in place. TotalQuestions, AnsweredCount and IsCompleted are stored side by side,
/// and no rule here links them.
/// </summary>
public sealed class InterviewSessionState
{
    public Guid SessionId { get; set; }
    public InterviewTrack Track { get; set; }
    public InterviewLevel Level { get; set; }
    public InterviewMode Mode { get; set; }
    public string? CustomTrack { get; set; }
    public string? TrackContext { get; set; }
    public List<InterviewMessage> Messages { get; set; } = new();
    public int TotalQuestions { get; set; }
    public int AnsweredCount { get; set; }
    public bool IsCompleted { get; set; }
}

public sealed class InterviewNextRequest
{
    /// <summary>
    /// UserAnswer is nullable, so a next request may carry no answer text.
    /// </summary>
    public string? UserAnswer { get; set; }
}

/// <summary>
/// Follows the same envelope pattern as AssistantTaskResult, with the interview state in place of a
/// typed result.
/// </summary>
public sealed class InterviewSessionResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public InterviewSessionState? Session { get; set; }
    public int ChargedBallots { get; set; }
    public int EstimatedBallots { get; set; }
}

public sealed class PracticePackRequest
{
    public string StudentFullName { get; set; } = string.Empty;
    public string StudentGroup { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Organization { get; set; } = string.Empty;
    public string SupervisorName { get; set; } = string.Empty;
    public string SupervisorTitle { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public string Theme { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// A request that leaves Artifacts unset gets the All value, not the enum's zero value.
    /// </summary>
    public PracticePackArtifacts Artifacts { get; set; } = PracticePackArtifacts.All;
}

public sealed class PracticeDiaryEntry
{
    public string Content { get; set; } = string.Empty;
}

public sealed class PracticePackResult
{
    public IReadOnlyList<PracticeDiaryEntry> DiaryEntries { get; set; } = Array.Empty<PracticeDiaryEntry>();
    public string Characteristic { get; set; } = string.Empty;
    public string IndividualAssignment { get; set; } = string.Empty;
    public string Report { get; set; } = string.Empty;
}

public sealed class PresentationRequest
{
    public Guid? UploadId { get; set; }
    public string? PlainText { get; set; }
    public string FileName { get; set; } = "presentation-source.txt";
    public string Theme { get; set; } = string.Empty;
    /// <summary>
    /// SlideCount defaults to 10 when the caller omits it.
    /// </summary>
    public int SlideCount { get; set; } = 10;
    /// <summary>Работа из истории как источник (вместо текста).</summary>
    public int? HistoryId { get; set; }
    /// <summary>Длительность речи защиты в минутах (Plus); 0 — без речи.</summary>
    public int DefenceMinutes { get; set; }
    /// <summary>
    /// ClientRequestId is an optional caller-supplied string, and this class checks neither its
    /// format nor its uniqueness.
    /// </summary>
    public string? ClientRequestId { get; set; }
}

public sealed class PresentationSlide
{
    public string Title { get; set; } = string.Empty;
    public IReadOnlyList<string> Bullets { get; set; } = Array.Empty<string>();
    public string? Subtitle { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Kind defaults to "content"; Subtitle and Notes are nullable and may be absent on any slide.
    /// </summary>
    public string Kind { get; set; } = "content";
}

public sealed class PresentationResult
{
    public IReadOnlyList<PresentationSlide> Slides { get; set; } = Array.Empty<PresentationSlide>();
    /// <summary>
    /// Speech is nullable, so a result may hold slides with no speech text.
    /// </summary>
    public string? Speech { get; set; }
}

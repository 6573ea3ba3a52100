/*
 * Gathers the assistant's analytics event names as constants so callers share one spelling with
 * the server; changing a value splits an event into two names.
 */
namespace ZENVEVAN.Core;

/// <summary>События маркетинговой аналитики ассистента (общие key/value с сервером).</summary>
public static class AssistantAnalyticsEvents
{
    /// <summary>
    /// Separate from TaskStarted, so a first task and later starts are reported under different
    /// names.
    /// </summary>
    public const string FirstTask = "assistant_first_task";
    public const string TaskStarted = "assistant_task_started";
    public const string TaskCompleted = "assistant_task_completed";
    public const string TaskFailed = "assistant_task_failed";
    public const string AnalysisStarted = "assistant_analysis_started";
    public const string AnalysisCompleted = "assistant_analysis_completed";
    public const string AnalysisFailed = "assistant_analysis_failed";
    public const string DefenseStarted = "assistant_defense_started";
    public const string DefenseCompleted = "assistant_defense_completed";
    public const string DefenseFailed = "assistant_defense_failed";
    /// <summary>
    /// The field name is generic but the value names DOCX, so another export format needs its own
    /// constant.
    /// </summary>
    public const string Export = "assistant_export_docx";
    public const string ExamGenerated = "assistant_exam_generated";
    public const string PresentationGenerated = "assistant_presentation_generated";
    public const string KnowledgeQuery = "assistant_knowledge_query";
    public const string MentorMessage = "assistant_mentor_message";
    public const string MentorPlanGenerated = "assistant_mentor_plan_generated";
}

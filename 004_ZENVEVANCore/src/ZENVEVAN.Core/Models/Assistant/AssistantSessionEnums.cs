/*
 * Defines assistant session states and assistant task types.
 */
namespace ZENVEVAN.Core.Models.Assistant;

public enum AssistantSessionStatus
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
}

public enum AssistantTaskType
{
    DocumentAnalysis = 1,
    DefensePrep = 2,
    PracticePack = 3,
    Exam = 4,
    Resume = 5,
    Interview = 6,
    Presentation = 7,
    KnowledgeBase = 8,
    Mentor = 9,
    // Имена, под которыми тип задачи читают вызывающие
    None = 0,
    /// <summary>
    /// Each alias reuses the numeric value of its target, so Practice and PracticePack compare
    /// equal and both map to 3.
    /// </summary>
    Practice = PracticePack,
    PlanAnalysis = DocumentAnalysis,
    ResumeWriting = Resume,
    InterviewPrep = Interview,
}

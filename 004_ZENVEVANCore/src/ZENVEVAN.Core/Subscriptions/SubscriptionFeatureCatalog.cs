/*
 * Defines the string keys for subscription features and lists them. It converts an assistant task
 * type into its feature key and turns a key into a Russian display label. Both conversions fall
 * back to a raw value instead of throwing, so task types or keys that are not listed still yield a
 * string.
 */
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Subscriptions;

public static class SubscriptionFeatureCatalog
{
    public const string Mentor = "Mentor";
    public const string DocumentAnalysis = "DocumentAnalysis";
    public const string DefensePrep = "DefensePrep";
    public const string Practice = "Practice";
    public const string Exam = "Exam";
    public const string Resume = "Resume";
    public const string Interview = "Interview";
    public const string Presentation = "Presentation";
    public const string KnowledgeBase = "KnowledgeBase";

    /// <summary>
    /// Holds each of the nine key constants once, in declaration order.
    /// </summary>
    public static IReadOnlyList<string> AllFeatureKeys { get; } =
    [
        Mentor,
        DocumentAnalysis,
        DefensePrep,
        Practice,
        Exam,
        Resume,
        Interview,
        Presentation,
        KnowledgeBase
    ];

    /// <summary>
    /// PracticePack maps to the shorter "Practice" key, while every other listed type maps to a key
    /// of the same name. Any unlisted value falls back to its enum name.
    /// </summary>
    public static string FromAssistantTaskType(AssistantTaskType taskType) =>
        taskType switch
        {
            AssistantTaskType.DocumentAnalysis => DocumentAnalysis,
            AssistantTaskType.DefensePrep => DefensePrep,
            AssistantTaskType.PracticePack => Practice,
            AssistantTaskType.Exam => Exam,
            AssistantTaskType.Resume => Resume,
            AssistantTaskType.Interview => Interview,
            AssistantTaskType.Presentation => Presentation,
            AssistantTaskType.KnowledgeBase => KnowledgeBase,
            AssistantTaskType.Mentor => Mentor,
            _ => taskType.ToString()
        };

    /// <summary>
    /// An unknown key is returned unchanged as its own label.
    /// </summary>
    public static string GetDisplayName(string featureKey) =>
        featureKey switch
        {
            Mentor => "AI-наставник",
            DocumentAnalysis => "Анализ документов",
            DefensePrep => "Подготовка к защите",
            Practice => "Практика",
            Exam => "Экзамены",
            Resume => "Резюме",
            Interview => "Интервью",
            Presentation => "Презентации",
            KnowledgeBase => "База знаний",
            _ => featureKey
        };
}

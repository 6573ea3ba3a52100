namespace ZENVEVAN.Core.Models.Moderation;

public enum ModerationMessageType
{
    Bug = 0,
    Suggestion = 1,
    Feedback = 2,
    /// <summary>Запрос на удаление или исправление ошибочной записи.</summary>
    ModerationRequest = 3,
    // Имена, под которыми тип читает SupportPage
    Complaint = Bug,
    SystemFeedback = Suggestion,
    Conversation = Feedback,
    Question = ModerationRequest,
}

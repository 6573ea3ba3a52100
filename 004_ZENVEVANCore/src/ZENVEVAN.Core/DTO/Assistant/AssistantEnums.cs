using System;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Формат заданий к устному экзамену (ADR-0010).</summary>
[Flags]
public enum ExamFormatFlags
{
    None = 0,
    Tickets = 1 << 0,
    Tests = 1 << 1,
    Flashcards = 1 << 2,
    OpenQuestions = 1 << 3,
    /// <summary>
    /// All lists exactly the four defined bits; a new format bit must be added here too or All will
    /// silently exclude it.
    /// </summary>
    All = Tickets | Tests | Flashcards | OpenQuestions
}

/// <summary>Тип учебного артефакта для сборки Комплекта работ.</summary>
[Flags]
public enum PracticePackArtifacts
{
    None = 0,
    Report = 1 << 0,
    Diary = 1 << 1,
    Characteristic = 1 << 2,
    IndividualAssignment = 1 << 3,
    /// <summary>
    /// Same rule as ExamFormatFlags.All: keep it in step with every artifact bit.
    /// </summary>
    All = Report | Diary | Characteristic | IndividualAssignment,
    /// <summary>
    /// Alias with the same value as IndividualAssignment (8), so it adds no bit, and formatting the
    /// value may print either name.
    /// </summary>
    Assignment = IndividualAssignment
}

/// <summary>Шаблон резюме (задел под будущий выбор).</summary>
public enum ResumeTemplate
{
    Classic,
    Modern
}

/// <summary>Уровень сложности собеседования.</summary>
public enum InterviewLevel
{
    Junior,
    Middle,
    Senior,
    // Имена, под которыми уровень читают экран и VM
    Basic = Junior,
    Standard = Middle,
    Advanced = Senior
}

/// <summary>Режим собеседования.</summary>
public enum InterviewMode
{
    Qa,
    Test,
    Simulation,
    /// <summary>
    /// QuestionAndAnswer is the same value as Qa (0), not a fourth mode.
    /// </summary>
    QuestionAndAnswer = Qa
}

/// <summary>Трек собеседования (специализация, ADR-0030).</summary>
public enum InterviewTrack
{
    /// <summary>Программирование.</summary>
    Programming,

    /// <summary>Управление.</summary>
    Management,

    /// <summary>Общее собеседование.</summary>
    General,

    /// <summary>Экономика.</summary>
    Economics,

    /// <summary>Право.</summary>
    Law,

    /// <summary>Маркетинг.</summary>
    Marketing,

    /// <summary>Кастомная вакансия / свободный текст роли.</summary>
    Custom,

    // Имена, под которыми трек читают экран и VM
    SoftwareDevelopment = Programming,
    /// <summary>
    /// SpecificIndustry is the same value as Management, not a separate track; Marketing and Custom
    /// have no alias.
    /// </summary>
    SpecificIndustry = Management,
    GeneralKnowledge = General,
    FinanceEconomy = Economics,
    LegalLaw = Law
}

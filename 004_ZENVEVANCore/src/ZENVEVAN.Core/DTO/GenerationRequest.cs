/*
 * Collects every input for one generation call: the operation and its tier, volume targets,
 * fragment-regeneration data, document and title-page parameters, and attached materials. The
 * parameterless constructor leaves Operation at FullWork. The four-argument constructor builds a
 * Solve request and sets only the problem-related fields. Strings default to empty and lists to
 * empty instances, so a new request has no null collections.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.DTO;

public class GenerationRequest
{
    public GenerationRequest() { }

    /// <summary>Запрос на решение задачи (SolveViewModel).</summary>
    public GenerationRequest(string problem, string discipline, string detailLevel, string tierCode)
    {
        Operation = GenerationOperation.Solve;
        Problem = problem;
        Discipline = discipline;
        DetailLevel = detailLevel;
        // Parses the tier name ignoring case. An unrecognized or null code gives null instead of
        // throwing. Enum.TryParse also accepts numeric strings, so a digit string yields that
        // numeric value even when no member has it.
        GenerationTier = Enum.TryParse<GenerationTier>(tierCode, true, out var tier) ? tier : null;
    }

    public GenerationOperation Operation { get; set; } = GenerationOperation.FullWork;
    public GenerationTier? GenerationTier { get; set; }
    public string Problem { get; set; } = string.Empty;
    public string DetailLevel { get; set; } = "normal";
    public string PracticeKind { get; set; } = string.Empty;
    public string PracticeOrganization { get; set; } = string.Empty;

    // Объём: условные страницы (1800 символов), точное число символов, физические страницы
    public int? TargetPages { get; set; }
    public int? TargetCharacters { get; set; }
    public int? TargetPhysicalPages { get; set; }
    public bool ContinueWithoutBibliography { get; set; }

    // Перегенерация фрагмента
    public int? ParentHistoryId { get; set; }
    public int SelectionStart { get; set; }
    public int SelectionLength { get; set; }
    public string SelectedText { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public string FragmentInstruction { get; set; } = string.Empty;

    // Основные параметры документа
    public string Theme { get; set; } = string.Empty;
    public string WorkType { get; set; } = string.Empty;
    public string Discipline { get; set; } = string.Empty;
    public string Orientation { get; set; } = string.Empty;
    public string RequestText { get; set; } = string.Empty;
    public string AdditionalInfo { get; set; } = string.Empty;
    public string TemplateName { get; set; } = "Стандартный";
    /// <summary>
    /// Defaults to the zero value of ExportFormat when not set.
    /// </summary>
    public ExportFormat SelectedExportFormat { get; set; }
    
    // Параметры титульного листа
    public string StudentName { get; set; } = string.Empty;
    public string StudentGroup { get; set; } = string.Empty;
    public string StudentDirection { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public string TeacherPosition { get; set; } = string.Empty;
    public string TeacherFaculty { get; set; } = string.Empty;
    public string SelectedUniversity { get; set; } = "СПбГЭУ";
    public string CustomUniversityName { get; set; } = string.Empty;
    public string CustomFacultyName { get; set; } = string.Empty;
    public string CustomCity { get; set; } = string.Empty;

    public string AiModelId { get; set; } = string.Empty;
    
    // Файлы-источники
    public List<string> SourceFiles { get; set; } = new();

    // Материалы окна генерации (GenerationViewModel): текст вложений, методички, профиль образца, источники библиотеки
    public string MaterialText { get; set; } = string.Empty;
    public string RequirementsText { get; set; } = string.Empty;
    public string SampleProfile { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, like SourceFiles, so a new instance never holds null here.
    /// </summary>
    public List<Guid> SourceDocumentIds { get; set; } = new();
    public Guid? ScientificWorkspaceId { get; set; }
    /// <summary>
    /// Defaults to true, so the topic goes on the title page unless a caller turns it off.
    /// </summary>
    public bool IncludeTopicOnTitlePage { get; set; } = true;
}

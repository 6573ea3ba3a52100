using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.DTO;

public class GenerationRequest
{
    // Основные параметры документа
    public string Theme { get; set; } = string.Empty;
    public string WorkType { get; set; } = string.Empty;
    public string Discipline { get; set; } = string.Empty;
    public string Orientation { get; set; } = string.Empty;
    public string RequestText { get; set; } = string.Empty;
    public string AdditionalInfo { get; set; } = string.Empty;
    public string TemplateName { get; set; } = "Стандартный";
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
}

/*
 * Lists the result export formats; Docx is value 0, the enum's default.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Формат экспорта результата.</summary>
public enum ExportFormat
{
    Docx = 0,
    Pdf = 1,
    Markdown = 2,
    Txt = 3
}

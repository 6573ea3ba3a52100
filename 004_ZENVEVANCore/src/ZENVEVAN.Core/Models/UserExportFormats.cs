/*
 * Lists the export formats a form may offer and maps any other format to Docx.
 */
using System.Collections.ObjectModel;

namespace ZENVEVAN.Core.Models;

/// <summary>
/// Form-selectable export formats.
/// </summary>
public static class UserExportFormats
{
    public static IReadOnlyList<ExportFormat> Selectable { get; } = new ReadOnlyCollection<ExportFormat>(
    [
        ExportFormat.Docx,
        ExportFormat.Pdf,
        ExportFormat.Markdown,
    ]);

    /// <summary>
    /// Any format outside Docx, Pdf and Markdown falls back to Docx.
    /// </summary>
    public static ExportFormat NormalizeSelection(ExportFormat format) =>
        Selectable.Contains(format) ? format : ExportFormat.Docx;
}

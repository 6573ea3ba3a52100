/*
 * ExportAsync writes the chosen ExportFormat from student, teacher, request and content;
 * ExportToDocxAsync writes content only; ExportToZipAsync starts from an existing DOCX path and
 * returns a string.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IExportService
{
    Task ExportAsync(string path, ExportFormat format, Student student, Teacher teacher, WorkRequest request, string content, CancellationToken cancellationToken = default);
    Task ExportToDocxAsync(string content, string outputPath, CancellationToken cancellationToken = default);
    Task<string> ExportToZipAsync(string docxPath, Student student, Teacher teacher, WorkRequest request, CancellationToken cancellationToken = default);
}

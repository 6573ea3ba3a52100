/*
 * Exports a saved history entry to DOCX, PDF or Markdown by turning it into the student, teacher
 * and work-request inputs that the shared IExportService takes. The checks run in a fixed order
 * (arguments, billing, retention, format), so an unpaid entry is refused before its retention is
 * looked at, and nothing is passed to the exporter unless every check passes.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Utilities;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Сохранение записи истории в файл через общие экспортёры: DOCX с титульным листом, PDF, Markdown.
/// Доступны только оплаченные записи с непросроченным сроком хранения.
/// </summary>
public sealed class HistoryExportService : IHistoryExportService
{
    private readonly IExportService _export;
    private readonly GenerationHistoryOptions _options;

    public HistoryExportService(IExportService export, GenerationHistoryOptions options)
    {
        _export = export;
        _options = options;
    }

    public Task ExportAsync(GenerationHistoryEntry entry, string outputPath, ExportFormat format, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (!entry.BillingSettled)
            throw new InvalidOperationException("История: оплата этой генерации не подтверждена.");
        if (!GenerationHistoryRetention.CanDownload(entry, _options.RetentionDays))
            throw new InvalidOperationException("Срок хранения истёк или текст генерации недоступен.");
        if (format is not (ExportFormat.Docx or ExportFormat.Pdf or ExportFormat.Markdown))
            throw new NotSupportedException($"Формат {format} не поддерживается для истории.");

        var (student, teacher, request) = ToDocumentInput(entry);
        return _export.ExportAsync(outputPath, format, student, teacher, request, entry.GeneratedText, cancellationToken);
    }

    /// <summary>
    /// Rebuilds only what the history entry stores: the student and teacher names, plus the work
    /// type, theme, discipline and title-page topic flag. Other Student and Teacher properties keep
    /// their defaults (Teacher.University becomes UniversityCatalog.Default), so the exported title
    /// page shows only these stored values.
    /// </summary>
    internal static (Student Student, Teacher Teacher, WorkRequest Request) ToDocumentInput(GenerationHistoryEntry entry) =>
        (new Student { FullName = entry.StudentName },
         new Teacher { FullName = entry.TeacherName },
         new WorkRequest { WorkType = entry.WorkType, Theme = entry.Theme, Discipline = entry.Discipline, IncludeTopicOnTitlePage = entry.IncludeTopicOnTitlePage });
}

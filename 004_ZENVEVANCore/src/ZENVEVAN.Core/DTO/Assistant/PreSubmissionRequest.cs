/*
 * Holds the request to check an uploaded document before submission, and the record returned with
 * the report, output file name and counts of corrected and unresolved items.
 */
using System.ComponentModel.DataAnnotations;
using ZENVEVAN.Core.Documents;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Команда предварительной проверки загруженного документа.</summary>
public sealed class PreSubmissionRequest
{
    public Guid UploadId { get; set; }
    /// <summary>
    /// Defaults to true when a request leaves it out.
    /// </summary>
    public bool WelreRio { get; set; } = true;
    [MaxLength(8000)]
    public string Requirements { get; set; } = "";
    [MaxLength(128)]
    public string ClientRequestId { get; set; } = "";
}

/// <summary>Результат анализа и выгрузка готовой копии.</summary>
public sealed record PreSubmissionFixResult(
    PreSubmissionReport Report,
    string FileName,
    int CorrectedCount = 0,
    int UnresolvedCount = 0);

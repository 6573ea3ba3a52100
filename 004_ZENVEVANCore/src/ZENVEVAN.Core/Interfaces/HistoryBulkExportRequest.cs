namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Параметры пакетной выгрузки истории .md-файлов.
/// </summary>
public sealed class HistoryBulkExportRequest
{
    /// <summary>
    /// Required, so every object initializer must name the zip file to write, or the code does not
    /// compile.
    /// </summary>
    public required string OutputZipPath { get; init; }

    /// <summary>
    /// Начало периода (включительно).
    /// </summary>
    public DateTime? FromUtc { get; init; }

    public DateTime? ToUtc { get; init; }

    /// <summary>
    /// Теги для фильтра.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>
    /// Id записей для фильтра по тегам.
    /// </summary>
    public IReadOnlyList<int> TagFilterEntryIds { get; init; }
}

namespace ZENVEVAN.Core.DTO;

/// <summary>
/// Видимый статус операции генерации. Модель статуса публикуется через DTO, без транспортных URL и стриминга.
/// </summary>
public sealed record GenerationOperationStatus(
    Guid Id,
    string Operation,
    string State,
    int Version,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    int? HistoryId,
    string[] Warnings);

using System.Text.Json.Serialization;
using ZENVEVAN.Core.Services;

namespace ZENVEVAN.Core.DTO;

/// <summary>
/// Результат решения задачи (POST /api/generation/solve) в том виде, как его читает SolveViewModel.
/// Наследует GenerationResult: ошибки и уведомления обрабатываются как у генерации.
/// </summary>
public sealed class SolveGenerationResult : GenerationResult
{
    [JsonIgnore]
    public bool Succeeded => Success && Content is not null;

    /// <summary>Не хватает баллов или подписки: запрос можно повторить после пополнения/оформления.</summary>
    public bool NeedsUpgrade { get; set; }

    public SolveContent? Content { get; set; }

    /// <summary>Локальный DOCX с решением (создаёт клиент).</summary>
    [JsonIgnore]
    public string? ArtifactPath { get; set; }
}

public sealed record SolveContent(
    string Answer,
    string Solution,
    string QualityExplanation,
    SolveVerificationResult Verification);

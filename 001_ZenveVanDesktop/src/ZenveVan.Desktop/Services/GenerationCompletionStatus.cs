/*
 * Builds a completion summary from a GenerationResult. It gathers the result's warnings and adds
 * notices for a missing history id, truncation and cost capping. It counts characters, estimates
 * pages, and passes the warning list through GenerationVolumeNotice.ForUser. FromResult leaves the
 * file path and saved DOCX fields at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Infrastructure.Export;

namespace ZenveVan.Desktop.Services
{
    /// <summary>
    /// User-facing summary of a completed content generation.
    /// </summary>
    public sealed record GenerationCompletionStatus(
        int CharacterCount,
        decimal EstimatedPages,
        IReadOnlyList<string> Warnings)
    {
        public string DownloadedFilePath { get; init; } = "";
        public bool RequiresUserReview { get; init; }

        public DocumentTextVolume? SavedDocxVolume { get; init; }

        public ExportedDocumentMetrics? SavedDocxMetrics { get; init; }

        public static GenerationCompletionStatus FromResult(GenerationResult result)
        {
            // A null warning list counts as empty, and blank entries are dropped.
            var warnings = (result.Warnings ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // WarningMessage is used only as a fallback when no non-blank warnings remain, so it
            // never appears beside them.
            if (warnings.Count == 0 && !string.IsNullOrWhiteSpace(result.WarningMessage))
            {
                warnings.Add(result.WarningMessage);
            }

            // A blank GenerationId means the history save is unconfirmed, so the user is told to
            // keep a local copy.
            if (string.IsNullOrWhiteSpace(result.GenerationId))
            {
                warnings.Add("Сохранение работы в истории пока не подтверждено. Сохраните файл локально.");
            }

            if (result.WasTruncated)
            {
                warnings.Add("Результат ограничен по объёму. Проверьте полноту содержания.");
            }

            if (result.WasCostCapped)
            {
                warnings.Add("Списание ограничено согласованным резервом.");
            }

            var charCount = result.GeneratedText.Length;
            // Pages assume 1800 characters each, rounded half away from zero to one decimal, with
            // a floor of 0.1 for non-empty text. For example, 2700 characters gives 1.5, 50
            // characters rounds to 0.0 and becomes 0.1, and empty text gives 0.
            var pages = charCount == 0
                ? 0m
                : Math.Max(0.1m, Math.Round(charCount / 1800m, 1, MidpointRounding.AwayFromZero));

            return new GenerationCompletionStatus(
                charCount,
                pages,
                Array.AsReadOnly(GenerationVolumeNotice.ForUser(warnings)))
            {
                // This is true only when a review exists and at least one issue needs a decision;
                // a null Review gives false.
                RequiresUserReview = result.Review?.Issues.Any(GenerationReviewRules.NeedsDecision) == true
            };
        }
    }
}

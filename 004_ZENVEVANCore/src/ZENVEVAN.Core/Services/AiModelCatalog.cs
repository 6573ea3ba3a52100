/*
 * Serves the configured AI model definitions and per-model pricing, substituting the built-in list
 * from AiModelDefaults when configuration supplies no models. Both constructors pass options
 * through NormalizeOptions, so the stored model list is non-empty afterwards. GetModel resolves an
 * id against either Id or Model, and GetPricingForModel joins the resolved model's token prices
 * with the shared margin and conversion settings.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Options;

namespace ZENVEVAN.Core.Services;

public class AiModelCatalog : IAiModelCatalog
{
    private readonly AiModelsOptions _models;
    private readonly TokenPricingOptions _basePricing;

    public AiModelCatalog(
        IOptions<AiModelsOptions> models,
        IOptions<TokenPricingOptions> basePricing)
    {
        _models = NormalizeOptions(models.Value);
        _basePricing = basePricing.Value;
    }

    public AiModelCatalog(AiModelsOptions models, TokenPricingOptions basePricing)
    {
        _models = NormalizeOptions(models);
        _basePricing = basePricing;
    }

    public string DefaultModelId =>
        string.IsNullOrWhiteSpace(_models.DefaultModelId)
            ? AiModelDefaults.DefaultModelId
            : _models.DefaultModelId;

    public IReadOnlyList<AiModelDefinition> GetAll() =>
        _models.Models.Count > 0 ? _models.Models : AiModelDefaults.CreateStandardModels();

    private static AiModelsOptions NormalizeOptions(AiModelsOptions options)
    {
        // The property pattern treats a null list and an empty list the same way.
        if (options.Models is { Count: > 0 })
        {
            return options;
        }

        // A new options object is built rather than mutating the caller's, and a configured
        // default id is kept.
        return new AiModelsOptions
        {
            DefaultModelId = string.IsNullOrWhiteSpace(options.DefaultModelId)
                ? AiModelDefaults.DefaultModelId
                : options.DefaultModelId,
            Models = AiModelDefaults.CreateStandardModels().ToList()
        };
    }

    /// <summary>
    /// Never returns null: an unknown or blank id falls back to the default-id entry, then the
    /// first entry, then the built-in fallback model.
    /// </summary>
    public AiModelDefinition GetModel(string? modelId)
    {
        // One specific id is rewritten to the default id before matching.
        modelId = NormalizeLegacyModelId(modelId);
        if (!string.IsNullOrWhiteSpace(modelId))
        {
            var match = _models.Models.FirstOrDefault(m =>
                string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Model, modelId, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        var available = GetAll();
        return available.FirstOrDefault(m => string.Equals(m.Id, DefaultModelId, StringComparison.OrdinalIgnoreCase))
               ?? available.FirstOrDefault()
               ?? AiModelDefaults.GetFallbackModel();
    }

    private static string? NormalizeLegacyModelId(string? modelId)
    {
        if (string.Equals(modelId, "gpt-5.4-nano", StringComparison.OrdinalIgnoreCase))
        {
            return AiModelDefaults.DefaultModelId;
        }

        return modelId;
    }

    /// <summary>
    /// Returns a new instance on each call; only the two per-million-token prices come from the
    /// model.
    /// </summary>
    public TokenPricingOptions GetPricingForModel(string? modelId)
    {
        var model = GetModel(modelId);
        return new TokenPricingOptions
        {
            InputPricePerMTok = model.InputPricePerMTok,
            OutputPricePerMTok = model.OutputPricePerMTok,
            ProfitMarginPercent = _basePricing.ProfitMarginPercent,
            AverageOutputChars = _basePricing.AverageOutputChars,
            RubPerBallot = _basePricing.RubPerBallot,
            RussianCharsPerToken = _basePricing.RussianCharsPerToken,
            TemplateOverheadChars = _basePricing.TemplateOverheadChars
        };
    }
}

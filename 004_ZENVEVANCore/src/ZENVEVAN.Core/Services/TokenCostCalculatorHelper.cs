/*
 * Estimates the ballot price of a generation from character counts. Text lengths become token
 * counts at a characters-per-token ratio, token counts are priced per million input and output
 * tokens, a profit margin is added, and the result is divided by a per-ballot rate and rounded up.
 * The request overloads either approximate the prompt from request fields or build the real
 * prompt, guess the output length from the work type, and never return less than the work type's
 * minimum. For models pricier than the catalog default, WorkTypeOutputEstimator scales that
 * minimum up.
 */
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using System.Text;

namespace ZENVEVAN.Core.Services;

public static class TokenCostCalculatorHelper
{
    public const int DefaultRussianCharsPerToken = 2;

    /// <summary>
    /// Rounds up, so any positive count costs at least one token: 5 characters at 2 per token give
    /// ceil(2.5) = 3, and zero or negative counts give 0.
    /// </summary>
    public static int EstimateTokensFromChars(int charCount, int charsPerToken = DefaultRussianCharsPerToken)
        => charCount <= 0 ? 0 : (int)Math.Ceiling(charCount / (double)charsPerToken);

    public static int CalculateBallots(
        string inputText,
        int estimatedOutputChars,
        TokenPricingOptions options,
        int charsPerToken = DefaultRussianCharsPerToken,
        decimal? rubPerBallot = null)
    {
        // Null input counts as empty, and a negative output estimate counts as zero.
        var inputTokens = EstimateTokensFromChars((inputText ?? string.Empty).Length, charsPerToken);
        var outputTokens = EstimateTokensFromChars(Math.Max(estimatedOutputChars, 0), charsPerToken);

        // Worked example: 1000 input and 12000 output characters at 2 per token give 500 and 6000
        // tokens; at prices of 3 and 15 per million that is 0.0015 + 0.09 = 0.0915.
        var inputCost = inputTokens / 1_000_000m * options.InputPricePerMTok;
        var outputCost = outputTokens / 1_000_000m * options.OutputPricePerMTok;
        var apiCurrencyCost = inputCost + outputCost;
        // A 50 percent margin makes the factor 1.5, so 0.0915 becomes 0.13725.
        var profitFactor = 1m + options.ProfitMarginPercent / 100m;
        var rubCost = apiCurrencyCost * profitFactor;
        var ballotRate = rubPerBallot ?? options.RubPerBallot;
        // An explicit rubPerBallot overrides the options rate, and a zero or negative rate falls
        // back to 12.
        if (ballotRate <= 0m)
        {
            ballotRate = 12m;
        }
        // With a rate of 12, 0.13725 / 12 rounds up to 1; the final Max makes 1 the floor even
        // when the cost is zero.
        var rawBallots = (int)Math.Ceiling(rubCost / ballotRate);
        return Math.Max(rawBallots, 1);
    }

    /// <summary>
    /// Полная оценка по промпту и справочной длине ответа (поля запроса + тип работы), без генерации.
    /// </summary>
    public static int CalculateEstimatedBallotsForRequest(
        GenerationRequest request,
        TokenPricingOptions options,
        int charsPerToken = DefaultRussianCharsPerToken)
    {
        // This overload prices an approximation of the prompt built from request fields, not the
        // prompt that GenerationPromptBuilder produces.
        var inputText = BuildInputTextFromRequest(request, options.TemplateOverheadChars);
        var estimatedOutputChars = WorkTypeOutputEstimator.EstimateOutputChars(
            request.WorkType,
            options.AverageOutputChars);
        var tokenBased = CalculateBallots(inputText, estimatedOutputChars, options, charsPerToken);
        var minimum = WorkTypeOutputEstimator.GetMinimumBallots(request.WorkType);
        // The work-type floor wins when the token estimate is lower: a 'Курсовая работа' estimated
        // at 2 ballots returns 5.
        return Math.Max(tokenBased, minimum);
    }

    /// <summary>
    /// Полная оценка с учётом выбранной модели и минимума баллов для типа работы.
    /// </summary>
    public static int CalculateEstimatedBallotsForRequest(
        GenerationRequest request,
        IAiModelCatalog modelCatalog,
        TokenPricingOptions basePricing,
        int charsPerToken = DefaultRussianCharsPerToken)
    {
        var modelId = string.IsNullOrWhiteSpace(request.AiModelId)
            ? modelCatalog.DefaultModelId
            : request.AiModelId!;
        // Per-token prices come from the catalog entry for the chosen model, with a blank
        // AiModelId meaning the default model. Margin, average output length, ballot rate, token
        // ratio and template overhead are then overwritten from basePricing, and a non-positive
        // ratio there becomes 2.
        var modelPricing = modelCatalog.GetPricingForModel(modelId);
        modelPricing.ProfitMarginPercent = basePricing.ProfitMarginPercent;
        modelPricing.AverageOutputChars = basePricing.AverageOutputChars;
        modelPricing.RubPerBallot = basePricing.RubPerBallot;
        modelPricing.RussianCharsPerToken = basePricing.RussianCharsPerToken > 0
            ? basePricing.RussianCharsPerToken
            : DefaultRussianCharsPerToken;
        modelPricing.TemplateOverheadChars = basePricing.TemplateOverheadChars;

        // The default model's pricing is prepared the same way as a baseline, so
        // GetMinimumBallotsForModel can compare per-token rates between the chosen model and the
        // default.
        var baseline = modelCatalog.GetPricingForModel(modelCatalog.DefaultModelId);
        baseline.ProfitMarginPercent = basePricing.ProfitMarginPercent;
        baseline.RubPerBallot = basePricing.RubPerBallot;
        baseline.RussianCharsPerToken = modelPricing.RussianCharsPerToken;
        baseline.TemplateOverheadChars = basePricing.TemplateOverheadChars;
        baseline.AverageOutputChars = basePricing.AverageOutputChars;

        // This overload prices the actual prompt, and its token ratio comes from modelPricing
        // rather than from the charsPerToken argument.
        var prompt = GenerationPromptBuilder.BuildPrompt(request);
        var estimatedOutputChars = WorkTypeOutputEstimator.EstimateOutputChars(
            request.WorkType,
            modelPricing.AverageOutputChars);
        var tokenBased = CalculateBallots(
            prompt,
            estimatedOutputChars,
            modelPricing,
            modelPricing.RussianCharsPerToken);

        var minimum = WorkTypeOutputEstimator.GetMinimumBallotsForModel(
            request.WorkType,
            modelPricing,
            baseline);
        return Math.Max(tokenBased, minimum);
    }

    /// <summary>
    /// Алиас для <see cref="CalculateEstimatedBallotsForRequest(GenerationRequest, TokenPricingOptions, int)"/>.
    /// </summary>
    public static int CalculateBallotsForRequest(
        GenerationRequest request,
        TokenPricingOptions options,
        int charsPerToken = DefaultRussianCharsPerToken)
        => CalculateEstimatedBallotsForRequest(request, options, charsPerToken);

    /// <summary>
    /// Алиас для <see cref="CalculateEstimatedBallotsForRequest(GenerationRequest, IAiModelCatalog, TokenPricingOptions, int)"/>.
    /// </summary>
    public static int CalculateBallotsForRequest(
        GenerationRequest request,
        IAiModelCatalog modelCatalog,
        TokenPricingOptions basePricing,
        int charsPerToken = DefaultRussianCharsPerToken)
        => CalculateEstimatedBallotsForRequest(request, modelCatalog, basePricing, charsPerToken);

    /// <summary>
    /// Prices finished work from the real prompt and the generated text's length; null strings
    /// count as empty.
    /// </summary>
    public static int CalculateBallotsFromPromptAndOutput(
        string prompt,
        string generatedText,
        TokenPricingOptions options,
        int charsPerToken = DefaultRussianCharsPerToken)
    {
        var inputText = prompt ?? string.Empty;
        var outputText = generatedText ?? string.Empty;
        return CalculateBallots(inputText, outputText.Length, options, charsPerToken);
    }

    /// <summary>
    /// Writes a fixed opening line, then a 'Label: value' line for each non-blank request field.
    /// templateOverheadChars only sets the builder's initial capacity and adds nothing to the text
    /// or its length.
    /// </summary>
    public static string BuildInputTextFromRequest(
        GenerationRequest request,
        int templateOverheadChars)
    {
        var sb = new StringBuilder(templateOverheadChars + 256);
        sb.AppendLine("Ты — помощник для генерации академических работ.");

        AppendIfPresent(sb, "Тип работы", request.WorkType);
        AppendIfPresent(sb, "Дисциплина", request.Discipline);
        AppendIfPresent(sb, "Тема", request.Theme);
        AppendIfPresent(sb, "Запрос", request.RequestText);
        AppendIfPresent(sb, "Дополнительно", request.AdditionalInfo);
        AppendIfPresent(sb, "Шаблон", request.TemplateName);
        AppendIfPresent(sb, "Студент", request.StudentName);
        AppendIfPresent(sb, "Группа", request.StudentGroup);
        AppendIfPresent(sb, "Направление", request.StudentDirection);
        AppendIfPresent(sb, "Преподаватель", request.TeacherName);
        AppendIfPresent(sb, "Должность", request.TeacherPosition);
        AppendIfPresent(sb, "Факультет", request.TeacherFaculty);

        return sb.ToString();
    }

    private static void AppendIfPresent(StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        sb.Append(label).Append(": ").AppendLine(value);
    }
}

/// <summary>
/// Maps a work type to an expected output length and to a minimum ballot count. Both lookups try
/// exact names first, then substring tests in the listed order, then a default.
/// </summary>
public static class WorkTypeOutputEstimator
{
    public static int EstimateOutputChars(string? workType, int defaultChars)
    {
        if (string.IsNullOrWhiteSpace(workType))
        {
            return defaultChars;
        }

        var normalized = workType.Trim();
        // Order decides overlaps: a type containing both 'практик' and 'курсов' gets 18000, and
        // 'Отчёт по практике' matches no exact name but reaches 18000 through the substring test.
        return normalized switch
        {
            "Реферат" => 12_000,
            "Эссе" => 8_000,
            "Курсовая работа" => 45_000,
            "Отчет по практической работе" => 18_000,
            "Отчет по результатам реализации образовательного проекта" => 20_000,
            "Выпускная квалификационная работа" => 75_000,
            "Диссертация" => 100_000,
            "Контрольная работа" => 5_000,
            _ when normalized.Contains("практик", StringComparison.OrdinalIgnoreCase) => 18_000,
            _ when normalized.Contains("курсов", StringComparison.OrdinalIgnoreCase) => 45_000,
            _ when normalized.Contains("ВКР", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("выпускн", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("диплом", StringComparison.OrdinalIgnoreCase) => 75_000,
            _ when normalized.Contains("реферат", StringComparison.OrdinalIgnoreCase) => 12_000,
            _ when normalized.Contains("эссе", StringComparison.OrdinalIgnoreCase) => 8_000,
            _ when normalized.Contains("диссерт", StringComparison.OrdinalIgnoreCase) => 100_000,
            _ => defaultChars
        };
    }

    public static int GetMinimumBallots(string? workType)
    {
        // A blank or unrecognized type gets a floor of 1.
        if (string.IsNullOrWhiteSpace(workType))
        {
            return 1;
        }

        var normalized = workType.Trim();
        // Here 'контрольн' is tested first, so a name containing both it and 'курсов' gets a floor
        // of 1, even though EstimateOutputChars gives that name 45000.
        return normalized switch
        {
            "Контрольная работа" => 1,
            "Эссе" => 2,
            "Реферат" => 2,
            "Отчет по практической работе" => 3,
            "Отчет по результатам реализации образовательного проекта" => 3,
            "Курсовая работа" => 5,
            "Выпускная квалификационная работа" => 10,
            "Диссертация" => 15,
            _ when normalized.Contains("контрольн", StringComparison.OrdinalIgnoreCase) => 1,
            _ when normalized.Contains("эссе", StringComparison.OrdinalIgnoreCase) => 2,
            _ when normalized.Contains("реферат", StringComparison.OrdinalIgnoreCase) => 2,
            _ when normalized.Contains("практик", StringComparison.OrdinalIgnoreCase) => 3,
            _ when normalized.Contains("курсов", StringComparison.OrdinalIgnoreCase) => 5,
            _ when normalized.Contains("ВКР", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("выпускн", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("диплом", StringComparison.OrdinalIgnoreCase) => 10,
            _ when normalized.Contains("диссерт", StringComparison.OrdinalIgnoreCase) => 15,
            _ => 1
        };
    }

    /// <summary>
    /// Минимум баллов, масштабированный под стоимость токенов выбранной модели относительно базовой.
    /// </summary>
    public static int GetMinimumBallotsForModel(
        string? workType,
        TokenPricingOptions pricing,
        TokenPricingOptions baselinePricing)
    {
        var baselineMinimum = GetMinimumBallots(workType);
        var modelRate = pricing.InputPricePerMTok + pricing.OutputPricePerMTok;
        var baselineRate = baselinePricing.InputPricePerMTok + baselinePricing.OutputPricePerMTok;
        // The floor only scales up: a model whose combined per-million input and output price is
        // no higher than the baseline's, or a zero baseline, keeps the unscaled minimum.
        if (baselineRate <= 0m || modelRate <= baselineRate)
        {
            return baselineMinimum;
        }

        // Example: a floor of 5, a model rate of 20 and a baseline rate of 8 give a factor of 2.5,
        // and ceil(12.5) = 13 ballots.
        var factor = modelRate / baselineRate;
        return Math.Max(1, (int)Math.Ceiling(baselineMinimum * factor));
    }
}

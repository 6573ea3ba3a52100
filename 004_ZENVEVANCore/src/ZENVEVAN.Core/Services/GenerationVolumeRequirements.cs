/*
 * Reads a typed character target and checks that a generation request's volume settings are
 * consistent, both among themselves and with volume commands written in the request text.
 * InvalidReason returns the first problem as a user message, or null when the request can proceed.
 */
using System.Text.RegularExpressions;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Services;

public static class GenerationVolumeRequirements
{
    private static readonly Regex ExplicitRequirement = new(
        @"\b(?<rule>объ[её]м\s*[:=]|ровно|не\s+менее|не\s+более|сделай|напиши)\s*(?<number>[0-9]{1,6})\s*(?<unit>страниц(?:а|ы)?|символ(?:а|ов)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Null or blank means "not set". Anything that is not plain unsigned digits, or that overflows
    /// int, becomes 0, which InvalidReason later rejects as below 1,800.
    /// </summary>
    public static int? ParseCharacterTarget(string? input) =>
        string.IsNullOrWhiteSpace(input)
            ? null
            : int.TryParse(input, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;

    /// <summary>
    /// The checks run in order and the first failure wins. A null value passes the "is &lt; 1 or
    /// &gt; 200" style range patterns. With physical pages set, the page contract is built from
    /// characters, or from pages × 1800, or from 0 when neither is set.
    /// </summary>
    public static string? InvalidReason(GenerationRequest request)
    {
        if (request.TargetPhysicalPages is < 1 or > 200) return "Укажите от 1 до 200 физических страниц.";
        if (request.TargetPhysicalPages is not null)
        {
            var contradiction = DocumentPageContract.For(request,
                request.TargetCharacters ?? (request.TargetPages ?? 0) * 1800).Conflict;
            if (contradiction is not null) return contradiction;
            if (request.Operation != GenerationOperation.FullWork) return "Физические страницы задаются только для учебной работы.";
        }
        if (request.TargetPages is < 1 or > 100 ||
            request.TargetCharacters is < 1800 or > 180000)
            return "Укажите от 1 до 100 условных страниц или от 1 800 до 180 000 символов.";
        if (request.TargetCharacters is not null &&
            (request.TargetPages is not null || request.Operation != GenerationOperation.FullWork))
            return "Для учебной работы выберите один ориентир объёма: условные страницы или символы.";
        // Text commands are checked only against a chosen volume. With no pages and no characters,
        // the request text is ignored.
        if (request.TargetPages is null && request.TargetCharacters is null) return null;
        foreach (Match match in ExplicitRequirement.Matches(request.RequestText ?? ""))
        {
            // Converts to the unit of the command. A page command compares with TargetPages. A
            // character command compares with TargetCharacters or pages × 1800, so "ровно 3600
            // символов" with 2 pages passes. A page command with only characters set has nothing
            // to compare and is rejected.
            var commandUnit = match.Groups["unit"].Value.StartsWith("страниц", StringComparison.OrdinalIgnoreCase)
                ? request.TargetPages
                : request.TargetCharacters ?? (request.TargetPages is null ? null : request.TargetPages * 1800);
            if (commandUnit is null)
                return "Задайте объём в одной метрике. Точный объём в символах не определяет число страниц.";
            // The regex allows at most six digits, so int.Parse cannot overflow here.
            var requestedValue = int.Parse(match.Groups["number"].Value, System.Globalization.CultureInfo.InvariantCulture);
            var rule = match.Groups["rule"].Value;
            // "…менее" sets a minimum, "…более" a maximum, and every other rule requires equality.
            // For example, "не менее 10 страниц" with 8 pages fails.
            if (rule.EndsWith("менее", StringComparison.OrdinalIgnoreCase) && commandUnit < requestedValue ||
                rule.EndsWith("более", StringComparison.OrdinalIgnoreCase) && commandUnit > requestedValue ||
                !rule.EndsWith("менее", StringComparison.OrdinalIgnoreCase) && !rule.EndsWith("более", StringComparison.OrdinalIgnoreCase) && commandUnit != requestedValue)
                return "Пожелание об объёме противоречит выбранному значению. Согласуйте их перед генерацией.";
        }
        return null;
    }
}

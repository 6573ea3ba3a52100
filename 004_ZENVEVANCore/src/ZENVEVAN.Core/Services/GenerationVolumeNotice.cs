/*
 * Builds the user-facing warnings that accompany a generated work. These cover volume (soft or
 * exact), bibliography, editorial codes, content and calculation checks, and missing practice
 * data. MessagesFromDetails is the main path: it parses a semicolon-separated list of "key:value"
 * or "flag:true" entries, turns each entry into one message through the small builder methods, and
 * passes the list through ForUser for cleanup. Every builder returns an empty string when there is
 * nothing to say, and ForUser drops those. RequestedSources works on its own: it reads the
 * expected bibliography size from free-text requirements.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Services;

public static class GenerationVolumeNotice
{
    /// <summary>
    /// Returns the under-volume or over-volume notice, with the review note appended when
    /// reviewSkipped is set. Example for target 2000: below 1900 it reports too little; above 2400
    /// (2000 × 1.1 + 200) it reports too much; in between it returns only the trimmed review note,
    /// which is empty when the review was not skipped. A non-positive target or a negative actual
    /// yields "", and so does a missing volume entry in MessagesFromDetails.
    /// </summary>
    public static string Create(int target, int actual, bool reviewSkipped = false, bool exact = false)
    {
        if (target <= 0 || actual < 0)
        {
            return "";
        }
        var review = reviewSkipped
            ? " Полная AI-проверка согласованности не выполнена. Проверьте выводы и расчёты перед использованием."
            : "";
        // Exact mode skips the soft tolerance band, and Trim removes the review note's leading
        // space when ExactCharacters returned "".
        if (exact)
        {
            return (ExactCharacters(target, actual) + review).Trim();
        }
        if (actual < MinimumSoftCharacters(target))
        {
            return $"Работа готова, но её объём меньше запрошенного: {actual:N0} из примерно {target:N0} символов. Проверьте полноту содержания перед использованием.{review}";
        }
        // Decimal arithmetic keeps the 10% margin exact before rounding up. The extra 200
        // characters widens the band for small targets.
        var ceiling = Math.Ceiling(target * 1.1m) + 200;
        if (actual > ceiling)
        {
            return $"Работа готова, но её объём больше запрошенного: {actual:N0} вместо примерно {target:N0} символов.{review}";
        }

        return review.Trim();
    }

    /// <summary>
    /// Lower soft bound, 95% of target rounded up: 1000 gives 950, and 1001 gives 951 because
    /// 950.95 rounds up.
    /// </summary>
    public static int MinimumSoftCharacters(int target) =>
        (int)Math.Ceiling(target * 0.95m);

    public static string FromDetails(string details) => string.Join(" ", MessagesFromDetails(details));

    /// <summary>
    /// Normalises warnings in two passes. The first pass strips the DOCX pagination sentence out of
    /// every value, including the one MessagesFromDetails adds itself, and drops blank results. If
    /// any remaining value is a detailed volume notice, the second pass removes the generic DOCX
    /// volume-mismatch sentence, because it would repeat that notice. Distinct keeps the first
    /// occurrence and the original order.
    /// </summary>
    public static string[] ForUser(IEnumerable<string> warnings)
    {
        var values = warnings
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Replace(DocxPaginationMissing(true), "", StringComparison.Ordinal).Trim())
            .Where(value => value.Length > 0)
            .ToArray();
        var detailed = values.Any(IsDetailedVolumeNotice);
        return values
            .Select(value => detailed ? value.Replace(DocxVolumeMismatch(true), "", StringComparison.Ordinal).Trim() : value)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Recognises the shared opening of Create's soft messages and the wording of ExactCharacters,
    /// so it matches both volume notice forms.
    /// </summary>
    public static bool IsDetailedVolumeNotice(string value) =>
        value.Contains("Работа готова, но её объём", StringComparison.Ordinal) ||
        value.Contains("символов с пробелами, получено", StringComparison.Ordinal);

    public static string ExactCharacters(int target, int actual)
    {
        // An exact match counts as success, so no message is produced.
        if (target <= 0 || actual < 0 || target == actual)
        {
            return "";
        }
        return $"Задано {target:N0} символов с пробелами, получено {actual:N0} в основном тексте. Проверьте объём перед сдачей.";
    }

    /// <summary>
    /// Each loop reads its key by fixed prefix length (14 for "volume-target:"). For target, a
    /// later entry overrides an earlier one, and a failed parse resets it to 0, which silences the
    /// volume notice. Actual changes only on a successful parse, so its -1 default also means "no
    /// notice".
    /// </summary>
    public static string[] MessagesFromDetails(string details)
    {
        var target = 0;
        var actual = -1;
        foreach (var part in details.Split(';'))
        {
            if (part.StartsWith("volume-target:", StringComparison.Ordinal))
                int.TryParse(part.AsSpan(14), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out target);
            if (part.StartsWith("volume-actual:", StringComparison.Ordinal) &&
                int.TryParse(part.AsSpan(14), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                actual = parsed;
        }
        // Defaults are used when entries are absent: no sources, a target of 8 (kept unless the
        // parsed value is within 1–999), and a null abstract count, which makes Evidence return
        // "".
        var sources = 0;
        var sourceTarget = 8;
        int? abstractCount = null;
        foreach (var part in details.Split(';'))
        {
            if (part.StartsWith("sources-count:", StringComparison.Ordinal))
                int.TryParse(part.AsSpan(14), out sources);
            if (part.StartsWith("sources-target:", StringComparison.Ordinal) && int.TryParse(part.AsSpan(15), out var parsedTarget) && parsedTarget is >= 1 and <= 999)
                sourceTarget = parsedTarget;
            if (part.StartsWith("sources-abstracts:", StringComparison.Ordinal) && int.TryParse(part.AsSpan("sources-abstracts:".Length), out var parsedAbstracts) && parsedAbstracts >= 0)
                abstractCount = parsedAbstracts;
        }
        var evidenceParts = details.Split(';');
        var reviewSkipped = evidenceParts.Contains("volume-review-skipped:true", StringComparer.Ordinal);
        var exact = evidenceParts.Contains("volume-exact:true", StringComparer.Ordinal);
        // The array order sets the order of messages shown to the user. The slices such as [19..]
        // cut off exactly the "editorial-warnings:" or "numeric-unverified:" prefix, and the other
        // slices cut their own prefix the same way. A missing key gives null, which the parsing
        // builders treat as "no message".
        return ForUser(new[]
        {
            evidenceParts.Contains("interactive-review:true", StringComparer.Ordinal)
                ? "Подготовлен оплачиваемый редактируемый проект. Незакрытые требования и принятые ограничения нужно проверить перед использованием."
                : "",
            Create(target, actual, reviewSkipped, exact),
            DocxVolumeMismatch(evidenceParts.Contains("docx-volume-mismatch:true", StringComparer.Ordinal)),
            DocxPaginationMissing(evidenceParts.Contains("docx-pagination-unverified:true", StringComparer.Ordinal)),
            Sources(sources, details.Split(';').Contains("sources-omitted:true", StringComparer.Ordinal), sourceTarget),
            Editorial(evidenceParts.FirstOrDefault(x => x.StartsWith("editorial-warnings:", StringComparison.Ordinal))?[19..] ?? ""),
            Evidence(abstractCount),
            ContentCoverage(evidenceParts.FirstOrDefault(x => x.StartsWith("content-gaps:", StringComparison.Ordinal))?[13..]),
            MissingCalculations(evidenceParts.FirstOrDefault(x => x.StartsWith("numeric-missing:", StringComparison.Ordinal))?[16..]),
            NumericCheckLimited(evidenceParts.Contains("numeric-limited:true", StringComparer.Ordinal)),
            UnverifiedCalculations(evidenceParts.FirstOrDefault(x => x.StartsWith("numeric-unverified:", StringComparison.Ordinal))?[19..], evidenceParts.Contains("numeric-growth-ambiguous:true", StringComparer.Ordinal)),
            MissingPracticeEvidence(evidenceParts.Contains("practice-evidence-missing:true", StringComparer.Ordinal))
        }.Where(static x => !string.IsNullOrEmpty(x)));
    }

    public static string ContentCoverage(string? value)
    {
        // Only a positive plain-digit count produces text. Null, signs, spaces or zero all return
        // "".
        if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var missing) || missing <= 0) return "";
        return $"Локальная проверка не нашла достаточных признаков раскрытия {missing} содержательных блоков. Проверьте обоснования, результаты и ограничения по вопросам задания.";
    }

    public static string DocxVolumeMismatch(bool value) => value ? "Файл DOCX создан, но его основной текст отличается от целевого объёма. Проверьте измерения готового файла." : "";
    public static string DocxPaginationMissing(bool value) => value ?"Физическая пагинация DOCX не подтверждена независимым рендерером." : "";
    public static string MissingCalculations(string? value)
    {
        if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var missing) || missing <= 0) return "";
        return $"В тексте не удалось подтвердить {missing} из требуемых расчётов. Сверьте показатели по исходным данным.";
    }
    public static string NumericCheckLimited(bool limited) => limited
        ? "Локальная проверка чисел охватила только часть текста. Остальные вычисления требуют проверки."
        : "";
    /// <summary>
    /// The growth-formula hint is appended only when the unverified count is positive, because the
    /// early return comes first.
    /// </summary>
    public static string UnverifiedCalculations(string? value, bool ambiguousGrowth)
    {
        if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var count) || count <= 0) return "";
        var text = $"Локальная проверка не смогла однозначно интерпретировать {count} расчётов или показателей. Сверьте формулы и исходные значения.";
        return ambiguousGrowth
            ? text + " Для среднегодового прироста уточните формулу и период, по которым он вычислен."
            : text;
    }

    public static string MissingPracticeEvidence(bool missing) => missing
        ? "В задании нет материалов о фактически выполненной практике. Для отчёта о действиях и результатах нужны подтверждённые сведения."
        : "";

    /// <summary>
    /// Three-way result: null gives no message, 0 says only registry records are available, and a
    /// positive count says abstracts were also used.
    /// </summary>
    public static string Evidence(int? abstractCount) =>
        abstractCount == 0 ?
        "Для автоматической библиографии доступны только записи реестров. Эти записи не подтверждают тезисы работы." :
        abstractCount > 0 ?
        "Автоматическая библиография опирается на записи реестров и доступные аннотации. Подтверждение тезисов по полным текстам требует отдельной проверки." : "";

    public static string Sources(int count, bool omitted) => Sources(count, omitted, 8);

    /// <summary>
    /// Omission by user choice takes priority over the count. Otherwise a message appears only for
    /// a shortfall within 1 to target−1, for example 5 of 8. Zero found or meeting the target stays
    /// silent.
    /// </summary>
    public static string Sources(int count, bool omitted, int target) =>
        omitted
            ? "По вашему выбору работа подготовлена без автоматической библиографии. Добавьте и проверьте источники самостоятельно."
            : count <= 0 || count >= target
                ? ""
                : $"Найдено {count} проверенных источников вместо целевых {target}. Использованы только реально найденные записи.";

    /// <summary>
    /// Codes are comma-separated and deduplicated. Unknown or empty codes map to "" and are
    /// filtered out, so input such as "foo" or "" yields no message at all.
    /// </summary>
    public static string Editorial(string codes)
    {
        var labels = codes.Split(',').Distinct(StringComparer.Ordinal).Select(code => code switch
        {
            "numbering" => "проверьте нумерацию разделов",
            "typography" => "проверьте опечатки и слитные слова",
            "formatting" => "проверьте оформление",
            _ => ""
        }).Where(x => x.Length > 0);
        var text = string.Join("; ", labels);
        return text.Length > 0 ? "Есть редакционные замечания: " + text + "." : "";
    }
    /// <summary>
    /// Reads the bibliography size from the requirements text: a number before the word for
    /// sources, or a number after phrases such as "not less than" or a colon. Only the first 8,000
    /// characters are scanned, with a 100 ms regex timeout, and one- to three-digit values are
    /// accepted. The largest number found wins. For example, "12 источников … не менее 15
    /// источников" gives 15. Empty input or no match falls back to 8, the same default used in
    /// MessagesFromDetails.
    /// </summary>
    public static int RequestedSources(string? requirements)
    {
        if (string.IsNullOrEmpty(requirements)) return 8;
        var counts = Regex.Matches(requirements[..Math.Min(requirements.Length, 8_000)],
                @"\b(?:(?<count>\d{1,3})\s*(?:научных\s+)?источник(?:а|ов|и)?\b|источник(?:ов|а|и)?\s*(?:должно\s+быть|должны\s+быть|не\s+менее|:)\s*(?<count>\d{1,3})(?!\d))",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            .Select(m => int.TryParse(m.Groups["count"].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Where(n => n > 0).ToArray();
        return counts.Length == 0 ? 8 : counts.Max();
    }
}

/*
 * Classifies each line of generated academic text as a heading, caption, list item, bibliography
 * entry and so on, and rewrites it into its displayed form under a formatting profile.
 * Classification is stateful. The caller walks the lines in order with one
 * AcademicLineClassificationContext, calling Classify and then UpdateEnumerationContext with the
 * same line and kind. Earlier lines therefore decide whether later ones count as appendix titles,
 * bibliography entries or enumerated items. NormalizeDisplayText then dispatches on the kind to
 * the caption, placeholder, bibliography, citation or heading normalizers.
 */
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Formatting;

/// <summary>
/// Carries state between consecutive lines of one document. Reusing an instance for another
/// document would carry bibliography or enumeration mode over from the previous one.
/// </summary>
public sealed class AcademicLineClassificationContext
{
    /// <summary>
    /// Set by a bibliography structural heading. While it is true, every non-empty line that is not
    /// a structural heading or appendix designation is classified as a bibliography entry.
    /// </summary>
    public bool InBibliographySection { get; set; }

    /// <summary>
    /// Set by an appendix designation so that the next non-empty line becomes its title.
    /// </summary>
    public bool ExpectAppendixTitle { get; set; }

    /// <summary>
    /// Turned on by UpdateEnumerationContext after a line ending with a colon.
    /// </summary>
    public bool ExpectEnumeratedItems { get; set; }
}

public static partial class GostDocumentFormatting
{
    /// <summary>
    /// Checks run in a fixed order where the first match wins, and several branches also change the
    /// context.
    /// </summary>
    public static AcademicLineKind Classify(
        string line,
        AcademicLineClassificationContext context)
    {
        // Blank lines return before the appendix check, so they do not use up a pending appendix
        // title.
        if (string.IsNullOrWhiteSpace(line))
            return AcademicLineKind.Empty;

        var trimmed = line.Trim();

        // The line after a designation such as 'Приложение А' becomes its title whatever it looks
        // like, even a numbered line, unless it is itself another designation.
        if (context.ExpectAppendixTitle && !IsAppendixDesignation(trimmed))
        {
            context.ExpectAppendixTitle = false;
            return AcademicLineKind.AppendixTitle;
        }

        if (IsAppendixDesignation(trimmed))
        {
            // A designation ends bibliography and list modes, so lines stop being bibliography
            // entries once the appendices begin.
            context.InBibliographySection = false;
            context.ExpectAppendixTitle = true;
            context.ExpectEnumeratedItems = false;
            return AcademicLineKind.AppendixDesignation;
        }

        if (IsStructuralHeading(trimmed))
        {
            // Each structural heading re-decides bibliography mode. A bibliography heading turns
            // it on; any other heading, for example ВВЕДЕНИЕ or ЗАКЛЮЧЕНИЕ, turns it off.
            context.InBibliographySection = IsBibliographyHeading(trimmed);
            context.ExpectAppendixTitle = false;
            context.ExpectEnumeratedItems = false;
            return AcademicLineKind.StructuralHeading;
        }

        // This comes before every other pattern, so numbered lines such as '1. Author. Title'
        // inside the list of sources become entries, not section headings.
        if (context.InBibliographySection)
            return AcademicLineKind.BibliographyEntry;

        if (IsFigurePlaceholder(trimmed))
            return AcademicLineKind.FigurePlaceholder;

        if (IsTableContinuation(trimmed))
            return AcademicLineKind.TableContinuation;

        if (IsTableCaption(trimmed))
            return AcademicLineKind.TableCaption;

        if (IsFigureCaption(trimmed))
            return AcademicLineKind.FigureCaption;

        // Only after a line ending in a colon does a capitalized line of 8 to 220 characters count
        // as a list item.
        if (context.ExpectEnumeratedItems && IsEnumeratedListItem(trimmed))
            return AcademicLineKind.ListItem;

        // A line ending in a semicolon counts as a list item without that context, unless it is a
        // heading.
        if (IsSemicolonListItem(trimmed))
            return AcademicLineKind.ListItem;

        // '2.1 Title' and '2.1. Title' match the subsection pattern, while '2. Title' matches only
        // the section pattern.
        if (IsSubsectionHeading(trimmed))
            return AcademicLineKind.SubsectionHeading;

        if (IsSectionHeading(trimmed))
            return AcademicLineKind.SectionHeading;

        if (IsListItem(trimmed))
            return AcademicLineKind.ListItem;

        return AcademicLineKind.Body;
    }

    /// <summary>
    /// Subsection headings do not start a new page. Structural headings, section headings and
    /// appendix designations do.
    /// </summary>
    public static bool RequiresPageBreakBefore(AcademicLineKind kind) =>
        kind is AcademicLineKind.StructuralHeading
            or AcademicLineKind.SectionHeading
            or AcademicLineKind.AppendixDesignation;

    /// <summary>
    /// Trailing dots are removed first. Structural headings and appendix designations are then
    /// upper-cased whole, while numbered headings keep their number and upper-case the title only
    /// under WelreRio. Example: '1.1. Анализ рынка.' gives '1.1. Анализ рынка' under Gost732 and
    /// '1.1. АНАЛИЗ РЫНКА' under WelreRio.
    /// </summary>
    public static string NormalizeHeading(string line, AcademicLineKind kind, DocumentFormattingProfile profile)
    {
        var text = line.Trim().TrimEnd('.');
        return kind switch
        {
            AcademicLineKind.StructuralHeading or AcademicLineKind.AppendixDesignation =>
                text.ToUpperInvariant(),
            AcademicLineKind.SectionHeading =>
                profile.IsWelreRio
                    ? NormalizeNumberedHeading(text, uppercaseTitle: true)
                    : NormalizeNumberedHeading(text, uppercaseTitle: false),
            AcademicLineKind.SubsectionHeading =>
                profile.IsWelreRio
                    ? NormalizeNumberedHeading(text, uppercaseTitle: true)
                    : NormalizeNumberedHeading(text, uppercaseTitle: false),
            AcademicLineKind.AppendixTitle =>
                text,
            _ => text
        };
    }

    /// <summary>
    /// Text without brackets comes back trimmed but otherwise unchanged. Bracketed text that
    /// already starts with a placeholder phrase is kept with its inner spaces trimmed. Any other
    /// bracketed text is wrapped, so '[ Схема ]' becomes '[Место для рисунка: Схема]'.
    /// </summary>
    public static string NormalizeFigurePlaceholder(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']'))
            return trimmed;

        var inner = trimmed[1..^1].Trim();
        if (inner.StartsWith("Место для рисунка", StringComparison.OrdinalIgnoreCase) ||
            inner.StartsWith("Здесь размещается рисунок", StringComparison.OrdinalIgnoreCase))
            return $"[{inner}]";

        return $"[Место для рисунка: {inner}]";
    }

    /// <summary>
    /// Every kind not listed, including Empty, headings and appendix titles, goes through
    /// NormalizeHeading. Body and list text passes through unchanged, and bibliography entries are
    /// only trimmed.
    /// </summary>
    public static string NormalizeDisplayText(string line, AcademicLineKind kind, DocumentFormattingProfile profile)
    {
        return kind switch
        {
            AcademicLineKind.TableCaption => NormalizeTableCaption(line, profile),
            AcademicLineKind.FigureCaption => NormalizeFigureCaption(line, profile),
            AcademicLineKind.FigurePlaceholder => NormalizeFigurePlaceholder(line),
            AcademicLineKind.BibliographyEntry => NormalizeBibliographyEntry(line, profile),
            AcademicLineKind.Body or AcademicLineKind.ListItem => NormalizeCitations(line, profile),
            _ => NormalizeHeading(line, kind, profile)
        };
    }

    /// <summary>
    /// Call this after Classify for the same line. Headings, captions and appendix lines end
    /// enumeration, and a line ending in ':' starts it. List items keep it, and any other kind ends
    /// it, so an empty line ends it too.
    /// </summary>
    public static void UpdateEnumerationContext(
        string line,
        AcademicLineKind kind,
        AcademicLineClassificationContext context)
    {
        if (kind is AcademicLineKind.StructuralHeading or AcademicLineKind.SectionHeading or
            AcademicLineKind.SubsectionHeading or AcademicLineKind.TableCaption or
            AcademicLineKind.TableContinuation or AcademicLineKind.FigureCaption or
            AcademicLineKind.AppendixDesignation or AcademicLineKind.AppendixTitle)
        {
            context.ExpectEnumeratedItems = false;
            return;
        }

        if (line.TrimEnd().EndsWith(':'))
        {
            context.ExpectEnumeratedItems = true;
            return;
        }

        if (kind != AcademicLineKind.ListItem)
            context.ExpectEnumeratedItems = false;
    }

    public static string NormalizeCitations(string text, DocumentFormattingProfile profile) =>
        text;

    public static string NormalizeBibliographyEntry(string line, DocumentFormattingProfile profile) =>
        line.Trim();

    /// <summary>
    /// The prefix comes from the argument rather than the matched word, so case is normalized.
    /// 'таблица 2.1 - Результаты.' becomes 'Таблица 2.1 — Результаты' under Gost732 and uses ' – '
    /// under WelreRio. A caption with no dash or period after the number does not match and is
    /// returned trimmed. An empty title yields just 'Таблица 3', and a trailing '(продолжение)'
    /// stays at the end.
    /// </summary>
    private static string NormalizeMediaCaption(
        string line,
        string prefix,
        DocumentFormattingProfile profile)
    {
        var trimmed = line.Trim().TrimEnd('.', ';');
        var match = MediaCaptionRegex().Match(trimmed);

        if (!match.Success)
            return trimmed;

        var number = match.Groups["num"].Value;
        var title = match.Groups["title"].Value.Trim();
        var cont = match.Groups["cont"].Success ? " (продолжение)" : string.Empty;

        if (string.IsNullOrWhiteSpace(title))
            return $"{prefix} {number}{cont}";

        return $"{prefix} {number}{profile.MediaCaptionDash}{title}{cont}";
    }

    /// <summary>
    /// The overloads without a profile use Gost732, so their captions get the em dash.
    /// </summary>
    public static string NormalizeTableCaption(string line)
        => NormalizeTableCaption(line, DocumentFormattingProfile.Gost732);

    public static string NormalizeFigureCaption(string line)
        => NormalizeFigureCaption(line, DocumentFormattingProfile.Gost732);

    public static string NormalizeTableCaption(string line, DocumentFormattingProfile profile) =>
        NormalizeMediaCaption(line, "Таблица", profile);

    public static string NormalizeFigureCaption(string line, DocumentFormattingProfile profile) =>
        NormalizeMediaCaption(line, "Рисунок", profile);

    /// <summary>
    /// Unlike the normalizer, this does not trim the inner text, so '[ Место для рисунка]' with a
    /// leading space is not a placeholder.
    /// </summary>
    private static bool IsFigurePlaceholder(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']'))
            return false;

        var inner = trimmed[1..^1];
        return inner.StartsWith("Место для рисунка", StringComparison.OrdinalIgnoreCase) ||
               inner.StartsWith("Здесь размещается рисунок", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTableCaption(string text) =>
        TableCaptionRegex().IsMatch(text.Trim());

    private static bool IsFigureCaption(string text) =>
        FigureCaptionRegex().IsMatch(text.Trim());

    /// <summary>
    /// Нумерованная строка прозы («1. Полное предложение.»), которую нельзя принимать за заголовок раздела.
    /// </summary>
    public static bool IsNumberedProseLine(string[] lines, int index)
    {
        // Expects index to lie within lines. A line matching a numbered heading pattern counts as
        // prose when it is longer than 120 characters or ends in . ; : , ! or ?. So '1. Полное
        // предложение.' is prose and '1. Обзор литературы' is not.
        var text = lines[index].Trim();
        if (!SectionHeadingRegex().IsMatch(text) && !SubsectionHeadingRegex().IsMatch(text))
            return false;
        return text.Length > 120 || text[^1] is '.' or ';' or ':' or ',' or '!' or '?';
    }

    public static bool IsBibliographyHeading(string text)
    {
        // Upper-casing makes the prefix test ignore case. The first prefix stops mid-word, so both
        // 'использованных' and 'использованной' match.
        var upper = text.Trim().ToUpperInvariant();
        return upper.StartsWith("СПИСОК ИСПОЛЬЗОВАНН", StringComparison.Ordinal) ||
               upper.StartsWith("СПИСОК ЛИТЕРАТУР", StringComparison.Ordinal);
    }

    public static bool IsStructuralHeading(string text)
    {
        // The comparison uses upper-cased text with trailing dots dropped, so 'Введение.' matches
        // ВВЕДЕНИЕ.
        var upper = text.Trim().ToUpperInvariant().TrimEnd('.');
        if (StructuralHeadings.Contains(upper))
            return true;
        // Any line starting with 'СПИСОК ' is structural, including lists that are not
        // bibliographies, such as a list of abbreviations.
        if (upper.StartsWith("СПИСОК ", StringComparison.Ordinal))
            return true;
        // Only the bare words ПРИЛОЖЕНИЕ or ПРИЛОЖЕНИЯ qualify here; 'Приложение А' is an appendix
        // designation instead.
        return upper.StartsWith("ПРИЛОЖЕНИ", StringComparison.Ordinal) &&
               upper.Length <= 80 &&
               (upper == "ПРИЛОЖЕНИЯ" || upper == "ПРИЛОЖЕНИЕ");
    }

    private static bool IsAppendixDesignation(string text) =>
        AppendixDesignationRegex().IsMatch(text.Trim());

    private static bool IsSectionHeading(string text) =>
        SectionHeadingRegex().IsMatch(text.Trim()) && !IsSubsectionHeading(text);

    private static bool IsSubsectionHeading(string text) =>
        SubsectionHeadingRegex().IsMatch(text.Trim());

    private static bool IsTableContinuation(string text) =>
        TableContinuationRegex().IsMatch(text.Trim());

    private static bool IsEnumeratedListItem(string text)
    {
        var trimmed = text.Trim();
        // Lines shorter than 8 or longer than 220 characters are never enumerated items.
        if (trimmed.Length is < 8 or > 220)
            return false;

        if (IsStructuralHeading(trimmed) || IsSectionHeading(trimmed) || IsSubsectionHeading(trimmed))
            return false;

        if (IsTableCaption(trimmed) || IsFigureCaption(trimmed))
            return false;

        // Besides a capital first letter, a line qualifies if it starts with GET, POST, PUT or
        // DELETE followed by a space.
        return char.IsUpper(trimmed[0]) ||
               trimmed.StartsWith("GET ", StringComparison.Ordinal) ||
               trimmed.StartsWith("POST ", StringComparison.Ordinal) ||
               trimmed.StartsWith("PUT ", StringComparison.Ordinal) ||
               trimmed.StartsWith("DELETE ", StringComparison.Ordinal);
    }

    private static bool IsSemicolonListItem(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.EndsWith(';'))
            return false;
        // Semicolon items must be 5 to 180 characters long.
        if (trimmed.Length is < 5 or > 180)
            return false;
        return !IsStructuralHeading(trimmed) &&
               !IsSectionHeading(trimmed) &&
               !IsSubsectionHeading(trimmed);
    }

    private static bool IsListItem(string text)
    {
        var trimmed = text.Trim();
        // The markers are a hyphen or em dash followed by a space, or a lowercase letter with a
        // parenthesis, as in 'а) текст'.
        return trimmed.StartsWith("- ", StringComparison.Ordinal) ||
               trimmed.StartsWith("— ", StringComparison.Ordinal) ||
               LetteredListItemRegex().IsMatch(trimmed);
    }

    /// <summary>
    /// Splits the number prefix from the title, and the prefix keeps its own dots: '2.1 Title'
    /// gives prefix '2.1' and '3. Title' gives '3.'. Without a number, the whole text is
    /// upper-cased or left as it is.
    /// </summary>
    private static string NormalizeNumberedHeading(string text, bool uppercaseTitle)
    {
        var match = NumberedHeadingPrefixRegex().Match(text);
        if (!match.Success)
            return uppercaseTitle ? text.ToUpperInvariant() : text;

        var prefix = match.Groups[1].Value;
        var title = match.Groups[2].Value.Trim();

        if (uppercaseTitle)
            title = title.ToUpperInvariant();

        return $"{prefix} {title}".Trim();
    }

    /// <summary>
    /// Entries must be upper-case, since IsStructuralHeading compares upper-cased, dot-trimmed text
    /// against them.
    /// </summary>
    private static readonly string[] StructuralHeadings =
    [
        "СОДЕРЖАНИЕ",
        "ВВЕДЕНИЕ",
        "ЗАКЛЮЧЕНИЕ",
        "РЕФЕРАТ",
        "АННОТАЦИЯ",
        "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ",
        "СПИСОК ЛИТЕРАТУРЫ",
        "СПИСОК ИСПОЛЬЗОВАННОЙ ЛИТЕРАТУРЫ",
        "ТЕРМИНЫ И ОПРЕДЕЛЕНИЯ",
        "ПЕРЕЧЕНЬ СОКРАЩЕНИЙ И ОБОЗНАЧЕНИЙ",
        "ИНДИВИДУАЛЬНОЕ ЗАДАНИЕ",
        "ОСНОВНАЯ ЧАСТЬ"
    ];

    /// <summary>
    /// A designation is the word plus one letter or digit token, as in 'Приложение А' or
    /// 'ПРИЛОЖЕНИЕ 1'. Anything after that token prevents a match.
    /// </summary>
    [GeneratedRegex(@"^ПРИЛОЖЕНИЕ\s+[А-ЯA-Z\d]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AppendixDesignationRegex();

    [GeneratedRegex(@"^\d+\.\s+\S", RegexOptions.CultureInvariant)]
    private static partial Regex SectionHeadingRegex();

    [GeneratedRegex(@"^\d+\.\d+\.?\s+\S", RegexOptions.CultureInvariant)]
    private static partial Regex SubsectionHeadingRegex();

    /// <summary>
    /// Matches 'Продолжение таблицы 2' or 'Продолжение таблицы 2.1', optionally followed by
    /// '(продолжение)'.
    /// </summary>
    [GeneratedRegex(@"^Продолжение таблицы\s+\d+(?:\.\d+)?(?:\s*\(продолжение\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TableContinuationRegex();

    [GeneratedRegex(@"^\d+\.\s+", RegexOptions.CultureInvariant)]
    private static partial Regex BibliographyLeadingNumberRegex();

    [GeneratedRegex(@"^\d+\.\s+\S", RegexOptions.CultureInvariant)]
    private static partial Regex BibliographyEntryRegex();

    [GeneratedRegex(@"^[а-яa-z]\)\s+\S", RegexOptions.CultureInvariant)]
    private static partial Regex LetteredListItemRegex();

    /// <summary>
    /// The number is '2', '2.1' or an appendix form such as 'А.1'. The separator after it must be
    /// an em dash, en dash, hyphen or period.
    /// </summary>
    [GeneratedRegex(
        @"^(?<prefix>Таблица|Рисунок)\s+(?<num>\d+(?:\.\d+)?|[А-ЯA-Z]\.\d+)\s*(?:[—–\-]|\.)\s*(?<title>.*?)(?<cont>\s*\(продолжение\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MediaCaptionRegex();

    [GeneratedRegex(@"^Таблица\s+(?:\d+(?:\.\d+)?|[А-ЯA-Z]\.\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TableCaptionRegex();

    [GeneratedRegex(@"^Рисунок\s+(?:\d+(?:\.\d+)?|[А-ЯA-Z]\.\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FigureCaptionRegex();

    /// <summary>
    /// Group 1 is the number with at most one second level, and group 2 is the rest; spaces between
    /// them are optional.
    /// </summary>
    [GeneratedRegex(@"^(\d+\.(?:\d+\.?)?)\s*(.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedHeadingPrefixRegex();
}

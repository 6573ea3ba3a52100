/*
 * Builds a text profile of a sample document's structure without quoting its content. It first
 * gets plain text through the parser and counts characters and non-empty lines. For files other
 * than DOCX it stops there. For DOCX it reopens the file read-only and walks every body element
 * once, counting tables, drawings, paragraphs, heading levels, section lengths, explicit
 * alignment, fonts, sizes, bracket citations and numbered lines. All findings go into one
 * StringBuilder in a fixed order, which is returned.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.FileParsing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Documents;

/// <summary>
/// Профиль образца без его смыслового содержания.
/// </summary>
public static class SampleStructureAnalyzer
{
    public static async Task<string> AnalyzeAsync(
        string path,
        IFileParser parser,
        CancellationToken cancellationToken = default)
    {
        var text = await parser.ParseFileAsync(path, cancellationToken).ConfigureAwait(false);
        // The synchronous OpenXml work runs on the thread pool, and the token is checked before
        // the work starts and again for each element.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only zero-length pieces are dropped, so a line holding just '\r' or spaces still
            // counts as non-empty.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder("Образец: структурный профиль без исходного текста.\n");
            sb.AppendLine($"Объём анализируемого текста: {text.Length} символов; непустых абзацев/строк: {lines.Length}.");
            if (!Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Формат не DOCX: свойства шрифта/полей/таблиц не определены, не угадывать их.");
                return sb.ToString();
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileParserService.ValidateDocxStream(stream, cancellationToken);
            // Caps each package part at 67,108,864 characters (64 × 1024 × 1024).
            using var document = WordprocessingDocument.Open(stream, false, new OpenSettings { MaxCharactersInPart = 64 * 1024 * 1024 });
            var body = document.MainDocumentPart?.Document?.Body;
            if (body is null) return sb.ToString();

            // Keys are heading levels 1–9 (outline 0–8 plus one), and sorting makes the later
            // output list them in ascending order.
            var levels = new SortedDictionary<int, int>();
            var hierarchy = new List<int>();
            // Each entry is the level and character count from one heading up to the next; level 0
            // covers text before the first heading.
            var sections = new List<(int Level, int Length)>();
            var alignments = new SortedDictionary<string, int>();
            var fonts = new SortedDictionary<string, int>();
            var sizes = new SortedDictionary<int, int>();
            int citations = 0, numbered = 0, beforeHeading = 0;
            int currentLevel = 0, currentLength = 0;
            // When style ids repeat, the first style wins; with no styles part the dictionary is
            // empty and only direct or HeadingN outlines apply.
            var styles = document.MainDocumentPart?.StyleDefinitionsPart?.Styles?
                .Elements<Style>()
                .Where(x => x.StyleId?.Value is not null)
                .GroupBy(x => x.StyleId!.Value!)
                .ToDictionary(x => x.Key, x => x.First())
                ?? new Dictionary<string, Style>();
            int tables = 0, images = 0, paragraphs = 0;
            // Descendants also yields nested elements, so paragraphs inside table cells and nested
            // tables are counted too.
            foreach (var element in body.Descendants())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (element is Table) tables++;
                if (element is Drawing) images++;
                if (element is not Paragraph p) continue;
                paragraphs++;
                int? outline = p.ParagraphProperties?.OutlineLevel?.Val?.Value;
                var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (outline is null && styleId is not null) outline = Outline(styleId, styles);
                // Falls back to the style id: "Heading2" gives styleId[7..] = "2", outline 1,
                // level 2; a bare "Heading" fails to parse and stays unresolved.
                if (outline is null && styleId?.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) == true && int.TryParse(styleId[7..], out var legacy)) outline = legacy - 1;
                string? alignment;
                // Outline values outside 0–8 are treated as ordinary paragraphs.
                if (outline is >= 0 and <= 8)
                {
                    levels[outline.Value + 1] = levels.GetValueOrDefault(outline.Value + 1) + 1;
                    if (hierarchy.Count < 64) hierarchy.Add(outline.Value + 1);
                    // Closes the previous section only if it holds text. The heading's own text is
                    // added below, after the reset, so it counts toward its new section.
                    if (currentLength > 0 && sections.Count < 64) sections.Add((currentLevel, currentLength));
                    currentLevel = outline.Value + 1;
                    currentLength = 0;
                }
                else if (levels.Count == 0)
                {
                    // Counts only until the first heading is seen; later non-heading paragraphs
                    // are not counted here.
                    beforeHeading++;
                }
                currentLength += p.InnerText.Length;
                if ((alignment = p.ParagraphProperties?.Justification?.Val?.Value.ToString()) is not null)
                    alignments[alignment] = alignments.GetValueOrDefault(alignment) + 1;
                foreach (var run in p.Elements<Run>())
                {
                    var family = run.RunProperties?.RunFonts?.Ascii?.Value;
                    if (family is not null)
                    {
                        // Only the ASCII font slot is read; names outside the list fall into a
                        // single "Другое" bucket.
                        var known = KnownFonts.FirstOrDefault(x => x.Equals(family, StringComparison.OrdinalIgnoreCase)) ?? "Другое";
                        fonts[known] = fonts.GetValueOrDefault(known) + 1;
                    }
                    // Sizes are in half-points, so 8–144 accepts 4–72 pt; 24 is reported as 12 pt.
                    if (int.TryParse(run.RunProperties?.FontSize?.Val?.Value, out var size) && size is >= 8 and <= 144)
                        sizes[size] = sizes.GetValueOrDefault(size) + 1;
                }
                // "[1]" and "[3, 5-7]" each count once. A match taking longer than 100 ms throws
                // instead of returning.
                citations += Regex.Matches(p.InnerText, @"\[\d{1,3}(?:\s*[-,;]\s*\d{1,3})*\]", RegexOptions.None, TimeSpan.FromMilliseconds(100)).Count;
                // Matches lines such as "1. " or "12) " after leading whitespace; "1.5" does not
                // match because whitespace must follow.
                if (Regex.IsMatch(p.InnerText.TrimStart(), @"^\d{1,3}[.)]\s", RegexOptions.None, TimeSpan.FromMilliseconds(100))) numbered++;
            }

            sb.AppendLine($"Абзацев: {paragraphs}; таблиц: {tables}; иллюстраций: {images}.");
            foreach (var item in levels) sb.AppendLine($"Заголовки уровня {item.Key}: {item.Value}.");
            // Flushes the last open section under the same 64-entry cap.
            if (currentLength > 0 && sections.Count < 64) sections.Add((currentLevel, currentLength));
            sb.AppendLine($"Иерархия первых 64 заголовков (только уровни): {string.Join(" → ", hierarchy)}.");
            // The floor of 1 avoids division by zero when no sections exist. For sections of 300
            // and 100 characters the output is 75% and 25%.
            long total = Math.Max(1L, sections.Sum(x => (long)x.Length));
            sb.AppendLine("Относительный объём разделов (без названий): " + string.Join("; ", sections.Select((x, i) => $"#{i + 1}, уровень {x.Level}, {Math.Round((decimal)x.Length * 100 / total)}%")) + ".");
            sb.AppendLine($"Профиль начального/титульного блока: {beforeHeading} абзацев до первого структурного заголовка; это не доказательство наличия титульного листа.");
            sb.AppendLine($"Числовые ссылки в квадратных скобках: {citations}; строки с цифровой нумерацией: {numbered} (не обязательно литература).");
            foreach (var item in alignments) sb.AppendLine($"Явное выравнивание {item.Key}: {item.Value} абзацев.");
            foreach (var item in fonts) sb.AppendLine($"Явный шрифт {item.Key}: {item.Value} фрагментов.");
            foreach (var item in sizes) sb.AppendLine($"Явный размер {item.Key / 2m} pt: {item.Value} фрагментов.");
            sb.AppendLine("Неразмеченные заголовки и неуказанные/унаследованные свойства оформления не угадывать.");
            // Margins come only from the last section properties in the body.
            var margins = body.Descendants<SectionProperties>().LastOrDefault()?.GetFirstChild<PageMargin>();
            if (margins is not null) sb.AppendLine($"Поля (twips): слева {margins.Left?.Value}, справа {margins.Right?.Value}, сверху {margins.Top?.Value}, снизу {margins.Bottom?.Value}.");
            sb.AppendLine("Не копировать содержание, имена, названия разделов и персональные данные образца.");
            return sb.ToString();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the BasedOn chain for at most 8 styles and returns the first outline level found. It
    /// stops on a missing style, a missing parent or a self-reference, and longer cycles end at the
    /// step limit.
    /// </summary>
    private static int? Outline(string id, IReadOnlyDictionary<string, Style> styles)
    {
        for (var i = 0; i < 8 && styles.TryGetValue(id, out var style); i++)
        {
            var outline = style.StyleParagraphProperties?.OutlineLevel?.Val?.Value;
            if (outline is not null) return outline;
            var basedOn = style.BasedOn?.Val?.Value;
            if (basedOn is null || basedOn == id) break;
            id = basedOn; 
        }

        return null;
    }

    /// <summary>
    /// Compared case-insensitively, so the listed spelling is what the report shows.
    /// </summary>
    private static readonly string[] KnownFonts = { "Times New Roman", "Calibri", "Arial", "Cambria", "Verdana", "Tahoma", "Liberation Serif", "DejaVu Serif" };
}

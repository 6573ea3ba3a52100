/*
 * Compares an exported DOCX with its Markdown source and measures the document's text.
 * ContainsGeneratedListings and ContainsGeneratedTables each open the file read-only and check
 * that every fenced code block or Markdown table in the source has a matching body paragraph run
 * or table. InspectDocx counts characters and words, both for all body text and for main content
 * after the first section break, and collects the fonts that text runs resolve to. VisibleText,
 * NormalizeCell and Count are the helpers these checks share.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using ZENVEVAN.Core.Services;
using System.Text;
using System.Text.RegularExpressions;
namespace ZENVEVAN.Infrastructure.Export;
public static class DocumentContentMetrics
{
    /// <summary>
    /// Returns true when the source has no fence or no listings. Otherwise the inner lines of each
    /// listing must appear as consecutive body paragraphs with exactly equal text, in source order.
    /// The search index only moves forward, so two listings cannot match the same or overlapping
    /// paragraphs.
    /// </summary>
    public static bool ContainsGeneratedListings(string path, string source)
    {
        if(!source.Contains("```",StringComparison.Ordinal))
            return true;
        var lines=source.Replace("\r\n","\n").Split('\n');
        var blocks=AcademicCodeListings.Find(lines).ToArray();
        if(blocks.Length==0)
            return true;
        using var doc=WordprocessingDocument.Open(path,false);
        var paragraphs=doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Select(VisibleText).ToArray();
        int search=0;
        foreach(var block in blocks)
        {
            int count=block.ClosingLine-block.OpeningLine-1;
            if(count==0)
                continue;
            var first=lines[block.OpeningLine+1];
            while(search<=paragraphs.Length-count)
            {
                // Checking the first paragraph alone is a cheap filter before the full span
                // comparison.
                if(paragraphs[search]==first&&paragraphs.AsSpan(search,count).SequenceEqual(lines.AsSpan(block.OpeningLine+1,count)))
                    break;
                search++;
            }
            if(search>paragraphs.Length-count)
                return false;
            // Moves past the matched paragraphs so the next listing must come after this one.
            search+=count;
        }
        return true;
    }
    public static bool ContainsGeneratedTables(string path,string source)
    {
        using var doc=WordprocessingDocument.Open(path,false);
        // Markdown tables may legitimately share cell text. Consume matched document
        // tables so two different requested tables each require their own DOCX table.
        var tables=doc.MainDocumentPart!.Document!.Body!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>()
            .Select(table=>table.Elements<TableRow>().Select(row=>row.Elements<TableCell>().Select(c=>NormalizeCell(VisibleText(c))).ToArray()).ToArray()).ToList();
        // Fenced blocks are skipped, so a table written inside a code listing does not require a
        // DOCX table.
        var lines=AcademicTextSanitizer.Clean(source).Replace("\r\n","\n").Split('\n');
        var blocks=AcademicCodeListings.Find(lines).ToDictionary(b=>b.OpeningLine);
        for(int i=0;i<lines.Length;i++)
        {
            // Jumps to the closing fence; the loop's increment then moves past it.
            if(blocks.TryGetValue(i,out var fence)){i=fence.ClosingLine;continue;}
            if(!MarkdownTableParser.TryParseBlock(lines,i,out var table,out int next)||table is null)
                continue;
            var wanted=table.Rows.Select(row=>row.Select(NormalizeCell).ToArray()).ToArray();
            // A match needs the same row count, and each row's normalized cells must equal the
            // source row cell by cell. Equal row counts keep Zip from dropping rows.
            int match=tables.FindIndex(t=>t.Length==wanted.Length&&t.Zip(wanted).All(pair=>pair.First.SequenceEqual(pair.Second)));
            if(match<0)
                return false;
            tables.RemoveAt(match);
            // next is the first line after the table, and the loop's increment lands on it.
            i=next-1;
        }
        return true;
    }
    public static ExportedDocumentMetrics ReadDocx(string path)=>InspectDocx(path).Metrics;

    public static DocxContentInspection InspectDocx(string path)
    {
        // Only top-level body children are inspected.
        GeneratedFile.ValidateDocx(path);
        using var doc=WordprocessingDocument.Open(path,false);
        var body=doc.MainDocumentPart?.Document?.Body??throw new InvalidDataException("DOCX body unavailable.");
        var content=new StringBuilder();
        var all=new StringBuilder();
        var sentences=new List<string>();
        bool sectionBoundary=false,toc=false,references=false;
        foreach(var block in body.ChildElements){
            var text=(block is DocumentFormat.OpenXml.Wordprocessing.Table t
                ? string.Join("\n",t.Elements<TableRow>().Select(row=>string.Join("\t",row.Elements<TableCell>().Select(VisibleText))))
                : VisibleText(block)).Trim();
            // The all-text total takes every non-empty block, including the title part before the
            // section break.
            if(text.Length>0)all.Append(text).Append('\n');
            // The paragraph that carries the section properties is not counted as content.
            if(block is Paragraph marker&&marker.ParagraphProperties?.SectionProperties is not null){sectionBoundary=true;continue;}
            if(!sectionBoundary)continue;
            bool isOutlineHeading=block is Paragraph pp
                && pp.ParagraphProperties?.OutlineLevel?.Val?.Value is { } level && level<=2;
            // The contents heading starts skipping, which ends at the next outline heading of
            // level 0 to 2. Once a references or appendix heading is seen, references stays true,
            // so everything after it is excluded.
            if(text.Equals("СОДЕРЖАНИЕ",StringComparison.OrdinalIgnoreCase))toc=true;
            else{
                if(isOutlineHeading)toc=false;
                if(Regex.IsMatch(text,@"^(?:список (?:использованных )?(?:источников|литературы)|литература|приложени[ея](?:\s+[\p{L}\d]+)?)$",
                    RegexOptions.IgnoreCase|RegexOptions.CultureInvariant|RegexOptions.NonBacktracking))references=true;
                if(!toc&&!references&&text.Length>0){content.Append(text).Append('\n');sentences.Add(text);}
            }
        }
        // The last argument counts explicit page breaks only.
        var metrics=new ExportedDocumentMetrics(Count(content.ToString().TrimEnd()),Count(all.ToString().TrimEnd()),null,"DOCX_RENDERER_REQUIRED",body.Descendants<Break>().Count(b=>b.Type?.Value==BreakValues.Page));
        var effective=EffectiveFonts(doc);
        return new DocxContentInspection(metrics,sentences,effective,body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>().Count(),body.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Count());
    }
    /// <summary>
    /// Each run is checked through layers in this order: its own fonts, its character style chain,
    /// its paragraph style chain (or the default paragraph style), then document defaults. Each
    /// rune picks a slot: below 128 ASCII, 0x2E80–0x9FFF East Asian, otherwise high ANSI, so
    /// Cyrillic text reads HighAnsi. The result is capped at 64 names.
    /// </summary>
    private static string[] EffectiveFonts(WordprocessingDocument doc)
    {
        var part=doc.MainDocumentPart!;
        var styles=part.StyleDefinitionsPart?.Styles;
        // ToDictionary throws if two styles share an id.
        var byId=(styles?.Elements<Style>()??Enumerable.Empty<Style>()).Where(s=>s.StyleId is not null).ToDictionary(s=>s.StyleId!.Value!);
        string? sid=byId.Values.FirstOrDefault(s=>s.Type?.Value==StyleValues.Paragraph&&(s.Default?.Value??false))?.StyleId?.Value;
        var defaults=styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle?.RunFonts;
        IEnumerable<OpenXmlElement> roots=new OpenXmlElement?[]{part.Document}.Concat(part.HeaderParts.Select(h=>(OpenXmlElement?)h.Header)).Concat(part.FooterParts.Select(f=>(OpenXmlElement?)f.Footer)).OfType<OpenXmlElement>();
        var fonts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var run in roots.SelectMany(r=>r.Descendants<Run>()).Where(r=>r.Descendants<Text>().Any())){
            var layers=new List<RunFonts?>{run.RunProperties?.RunFonts};Inherit(run.RunProperties?.RunStyle?.Val?.Value,byId,layers);Inherit(run.Ancestors<Paragraph>().FirstOrDefault()?.ParagraphProperties?.ParagraphStyleId?.Val?.Value??sid,byId,layers);layers.Add(defaults);
            foreach(var fontSlot in run.InnerText.EnumerateRunes().Select(r=>r.Value<128?0:(r.Value is >=0x2E80 and <=0x9FFF)?2:1).Distinct()){
                string? value=null;
                // The first layer with a non-blank explicit font wins. A theme font at the same
                // layer stops the search and is reported as unresolved.
                foreach(var l in layers.Where(l=>l is not null)){value=fontSlot switch{0=>l!.Ascii?.Value,2=>l!.EastAsia?.Value,_=>l!.HighAnsi?.Value};if(!string.IsNullOrWhiteSpace(value))break;
                    var theme=fontSlot==0?l!.AsciiTheme?.Value.ToString():fontSlot==2?l!.EastAsiaTheme?.Value.ToString():l!.HighAnsiTheme?.Value.ToString();if(theme is not null){value="UnresolvedThemeFont";break;}}
                fonts.Add(string.IsNullOrWhiteSpace(value)?"UnresolvedInheritedFont":value);
            }
        }
        return fonts.Take(64).ToArray();
    }
    /// <summary>
    /// Follows BasedOn links. The seen set stops cyclic chains, and an unknown id ends the walk.
    /// </summary>
    private static void Inherit(string? id,Dictionary<string,Style> byId,List<RunFonts?> layers){var seen=new HashSet<string>();while(id is not null&&seen.Add(id)&&byId.TryGetValue(id,out var s)){layers.Add(s.StyleRunProperties?.RunFonts);id=s.BasedOn?.Val?.Value;}}
    /// <summary>
    /// Tabs become "\t". Other breaks add nothing, so text on either side of a line break runs
    /// together.
    /// </summary>
    internal static string VisibleText(OpenXmlElement element)=>string.Concat(element.Descendants().Where(n=>n is Text || n is DocumentFormat.OpenXml.Math.Text || n is TabChar).Select(n=>n is TabChar?"\t":n.InnerText));
    /// <summary>
    /// Words are runs of letters or digits joined by apostrophes or hyphens, so "don't stop-go 42"
    /// counts as 3.
    /// </summary>
    public static ContentTextMetrics Count(string text)=>new(text.Length,text.EnumerateRunes().Count(),text.EnumerateRunes().Count(r=>!Rune.IsWhiteSpace(r)),
        Regex.Matches(text,@"[\p{L}\p{N}]+(?:[’'\-][\p{L}\p{N}]+)*",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking).Count);
    /// <summary>
    /// NFKC plus whitespace removal make "A  B" and "AB" compare equal.
    /// </summary>
    internal static string NormalizeCell(string value)=>new(value.Normalize(NormalizationForm.FormKC).Where(c=>!char.IsWhiteSpace(c)).ToArray());
}

/*
 * Splits generated text into preview blocks and attaches review issues to them. Blank lines end
 * paragraphs, headings set the current and parent section, runs of pipe-delimited lines become
 * table blocks, and other classified lines stand alone. Issues are kept only when the review
 * matches this exact text, version and anchored quote hash. They are then matched to blocks by
 * section name and by overlapping character range, and any block with issues becomes visible.
 * DisplayIssues separately removes duplicate or unlisted "result_limitations" notices.
 */
using ZENVEVAN.Core.Formatting;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Desktop.Services;

public static class GenerationPreviewBlocks
{
    /// <summary>
    /// Strips markdown markers and trailing punctuation, then upper-cases, so "## **Введение:**"
    /// and "введение" both become "ВВЕДЕНИЕ".
    /// </summary>
    private static string Name(string value) => value.Trim().TrimStart('#').Trim().Trim('*', '_').Trim().TrimEnd(':','.').ToUpperInvariant();
    /// <summary>
    /// Issues whose section is blank or names the whole work are excluded from block matching.
    /// </summary>
    private static bool Global(string section) => string.IsNullOrWhiteSpace(section) || Name(section) is "ВСЯ РАБОТА" or "ВЕСЬ ТЕКСТ" or "ВЕСЬ ДОКУМЕНТ" or "РАБОТА";
    private static bool AlwaysVisible(string section) => Name(section) is "ВВЕДЕНИЕ" or "СОДЕРЖАНИЕ" or "ОГЛАВЛЕНИЕ" || GostDocumentFormatting.IsBibliographyHeading(section.Trim());
    /// <summary>
    /// Matches a line ending in a page number after dot leaders, an ellipsis or whitespace, such as
    /// "Глава 1 ..... 5". A match that runs past 50 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static bool ContentsEntry(string line) => System.Text.RegularExpressions.Regex.IsMatch(line, @"(?:\.{2,}|…|\s)\s*\d+\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    public static IReadOnlyList<GenerationPreviewBlock> Create(string text, GenerationReview? review)
    {
        // Offsets are computed on the raw '\n'-split lines, so any '\r' still counts, and
        // offsets[i] is line i's start index in text; "ab\r\ncd" gives offsets 0 and 4.
        var lines = text.Split('\n');
        var offsets = new int[lines.Length];
        for (var i = 1; i < lines.Length; i++) offsets[i] = offsets[i - 1] + lines[i - 1].Length + 1;
        var context = new AcademicLineClassificationContext();
        var blocks = new List<GenerationPreviewBlock>(); var section = ""; var parent=""; var main=""; int start=-1, end=0;
        var paragraphKind = AcademicLineKind.Paragraph;
        // Emits the pending paragraph from start to end. Paragraphs inside the contents section
        // are never forced visible.
        void Flush() { if (start < 0) return; blocks.Add(new(start, text[start..end], paragraphKind, section, parent, AlwaysVisible(section) && Name(section) is not "СОДЕРЖАНИЕ" and not "ОГЛАВЛЕНИЕ", [], false)); start = -1; }
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r'); var t = line.Trim().TrimStart('#').Trim().Trim('*','_').Trim();
            if (string.IsNullOrWhiteSpace(line)) { Flush(); continue; }
            var contents = Name(section) is "СОДЕРЖАНИЕ" or "ОГЛАВЛЕНИЕ";
            var isContentsEntry = contents && ContentsEntry(t);
            // A contents entry wins first, then a numbered prose line is forced to Paragraph, and
            // only otherwise does the shared classifier context decide.
            var kind = isContentsEntry? AcademicLineKind.TocEntry : GostDocumentFormatting.IsNumberedProseLine(lines, i)? AcademicLineKind.Paragraph : GostDocumentFormatting.Classify(t, context);
            if (Name(t)=="ОГЛАВЛЕНИЕ") kind = AcademicLineKind.Heading;
            // A subheading keeps the last main heading as its parent; any other heading kind
            // becomes the new main section and clears the parent.
            if (kind is AcademicLineKind.Heading or AcademicLineKind.ChapterHeading or AcademicLineKind.Subheading or AcademicLineKind.FormattingSample or AcademicLineKind.FormattingSampleHeading){Flush();if(kind==AcademicLineKind.Subheading){parent=main;section=t;}else{section=main=t;parent="";}blocks.Add(new(offsets[i],line,kind,section,parent,AlwaysVisible(section),[],false));}
            else if ((line.Count(c=>c=='|')>=2)) { Flush(); var start1=offsets[i]; var end1=start1+line.Length; while(i+1<lines.Length && lines[i+1].Contains('|')) {i++;end1=offsets[i]+lines[i].TrimEnd('\r').Length;} blocks.Add(new(start1,text[start1..end1],AcademicLineKind.Paragraph,section,parent,AlwaysVisible(section),[],true));}
            else if(kind is not AcademicLineKind.Paragraph) { Flush(); blocks.Add(new(offsets[i],line,kind,section,parent,AlwaysVisible(section)&&(!contents|isContentsEntry),[],false));}
            else {if(start<0){start=offsets[i];paragraphKind=kind;}end=offsets[i]+line.Length;}
        }
        Flush();
        // An issue must lie fully inside the text, and its quoted slice must still hash to its
        // anchor; otherwise it is dropped.
        var issues = review?.Text==text ? review.Issues.Where(i=>!Global(i.Section)&&i.DocumentVersion==review.Version&&i.Start is {} s&&i.Length>0&&s>=0&&s<=text.Length-i.Length&&i.AnchorHash==GenerationReviewRules.Hash(text[s..(s+i.Length)])).ToArray():[];
        var bySection = issues.ToLookup(i=>Name(i.Section),StringComparer.Ordinal);
        return blocks.Select(block => {
            // An issue without a quote attaches to every block of its section or parent section. A
            // quoted issue needs an overlap: a block at 100 with 50 characters covers 100–149, so
            // an issue at 140 of length 20 matches.
            var ids = bySection[Name(block.Section)].Concat(bySection[Name(block.ParentSection)]).Where(issue => string.IsNullOrWhiteSpace(issue.Quote)||(issue.Start<(block.Start+block.Text.Length)&&issue.Start+issue.Length>block.Start)).Select(i=>i.Id).ToArray();
            return block with { IsVisible = block.IsVisible || ids.Length > 0, IssueIds=ids };
        }).ToArray();
    }
    public static GenerationReviewIssue[] DisplayIssues(GenerationReview? review)
    {
        var issues=review?.Issues ?? [];
        var checks=GenerationVolumeNotice.ForUser(issues.Where(i=>i.Code=="result_limitations").Select(i=>i.Reason));
        var allowed=new HashSet<string>(checks, StringComparer.Ordinal); var seen=new HashSet<string>(StringComparer.Ordinal);
        // Other codes pass unchanged. A limitations issue stays only if its notice is non-empty,
        // listed in the allowed set, and seen for the first time.
        return issues.Where(i=>i.Code!="result_limitations"||GenerationVolumeNotice.ForUser([i.Reason]) is {Length:>0} notice&&allowed.Contains(notice[0])&&seen.Add(notice[0])).ToArray();
    }
}

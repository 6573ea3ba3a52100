/*
 * Holds a review of generated text as a list of issues, each anchored to a span of that text, plus
 * the edits that resolve them. Create checks the size limits and anchors the issues. Reanchor
 * places each issue inside its section, using a unique quote or the heading, and stores a SHA-256
 * of that span. Replace and Insert edit the text only when the anchor still holds or the heading
 * is unique. They then mark the issue resolved and every other non-accepted issue stale.
 */
using System.Security.Cryptography;using System.Text;using ZENVEVAN.Core.DTO;using ZENVEVAN.Core.Formatting;
namespace ZENVEVAN.Core.Services;
public static class GenerationReviewRules
{
 public const int MaximumTextCharacters=300000,MaximumIssues=100;
 public static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
 public static bool NeedsDecision(GenerationReviewIssue issue)=>issue.State is "Open" or "Deferred" or "Stale";
 public static GenerationReview Create(string text,IEnumerable<GenerationReviewIssue> issues)
 {
  // Blank text, or text over 300,000 characters, is rejected; issues beyond the first 100 are
  // dropped without error.
  if(string.IsNullOrWhiteSpace(text)||text.Length>MaximumTextCharacters)throw new ArgumentException("review_text_limit");
  var review=new GenerationReview{Text=text,TextHash=Hash(text),Issues=issues.Take(MaximumIssues).ToList()};Reanchor(review);return review;
 }
 public static void Reanchor(GenerationReview document)
 {
  foreach(var issue in document.Issues)
  {
   // The old anchor is cleared first, so an issue that cannot be placed ends with no start, zero
   // length and an empty hash.
   issue.Start=null;issue.Length=0;issue.AnchorHash="";issue.DocumentVersion=document.Version;
   var (start,end)=SectionRange(document.Text,issue.Section);if(start<0)continue;
   if(!string.IsNullOrWhiteSpace(issue.Quote))
   {
    int found=document.Text.IndexOf(issue.Quote,start,end-start,StringComparison.Ordinal);
    // The quote must lie wholly inside the section and occur there only once; a second occurrence
    // leaves the issue unanchored. Example: a 10-character quote found at 40 in a section ending
    // at 100 is searched again over 50 to 99.
    if(found<0||found+issue.Quote.Length>end||document.Text.IndexOf(issue.Quote,found+issue.Quote.Length,end-found-issue.Quote.Length,StringComparison.Ordinal)>=0)continue;
    issue.Start=found;issue.Length=issue.Quote.Length;
   }
   else if(!string.IsNullOrWhiteSpace(issue.Section)&&issue.Section!="Вся работа"){issue.Start=start;issue.Length=issue.Section.Trim().Length;}
   if(issue.Start is {} anchor)issue.AnchorHash=Hash(document.Text.Substring(anchor,issue.Length));
  }
 }
 public static void Replace(GenerationReview document,GenerationReviewIssue issue,string replacement)
 {
  // The edit goes ahead only if the issue is not accepted or resolved, was anchored in the current
  // version, and its span hash still matches, so shifted or changed text is refused.
  if(issue.State is not ("Accepted" or "Resolved")&&issue.DocumentVersion==document.Version&&issue.Start is {} value&&issue.Length>=1&&value>=0&&value<=document.Text.Length-issue.Length&&Hash(document.Text.Substring(value,issue.Length))==issue.AnchorHash)
  {
   if(document.Text.Length-issue.Length+replacement.Length>MaximumTextCharacters)throw new ArgumentException("review_text_limit");
   document.Text=document.Text[..value]+replacement+document.Text[(value+issue.Length)..];document.TextHash=Hash(document.Text);issue.State="Resolved";issue.Resolution="ManualReplacementNotAutomaticallyVerified";
   foreach(var other in document.Issues.Where(x=>x.Id!=issue.Id&&x.State!="Accepted"))
   {other.State="Stale";other.Resolution="DocumentChangedRecheckRequired";}
   return;
  }
  throw new InvalidOperationException("review_anchor_unavailable");
 }
 public static string[] Headings(string text)
 {
  string[] lines=text.Split('\n');var context=new AcademicLineClassificationContext();
  // Numbered prose lines count as list items, not headings. Headings that occur more than once,
  // compared without case, are dropped, so each returned heading is unique.
  return lines.Select((line,i)=>(Text:line.Trim(),Kind:GostDocumentFormatting.IsNumberedProseLine(lines,i)?AcademicLineKind.ListItem:GostDocumentFormatting.Classify(line,context))).Where(x=>x.Kind is AcademicLineKind.SectionHeading or AcademicLineKind.HeadingContinuation or AcademicLineKind.SpecialHeading).Select(x=>x.Text).GroupBy(x=>x,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()==1).Select(g=>g.Key).ToArray();
 }
 public static void Insert(GenerationReview document,GenerationReviewIssue issue,string heading,string text)
 {
  // Only missing-content issues can be fixed by insertion, and only under a heading that Headings
  // returns, matched with case.
  if(issue.Code!="missing_required_content"||issue.State is ("Accepted" or "Resolved")||string.IsNullOrWhiteSpace(text)||!Headings(document.Text).Contains(heading,StringComparer.Ordinal))throw new InvalidOperationException("review_insertion_anchor_required");
  int index=SectionRange(document.Text,heading).End;if(index<0)throw new InvalidOperationException("review_anchor_unavailable");
  // The new text goes at the end of the heading's section, with blank lines on both sides.
  var result=document.Text[..index]+"\n\n"+text+"\n\n"+document.Text[index..];if(result.Length>MaximumTextCharacters)throw new ArgumentException("review_text_limit");
  document.Text=result;document.TextHash=Hash(result);issue.State="Resolved";issue.Resolution="ManualInsertionNotAutomaticallyVerified";
  foreach(var other in document.Issues.Where(i=>i.Id!=issue.Id&&i.State!="Accepted"))
  {other.State="Stale";other.Resolution="DocumentChangedRecheckRequired";}
 }
 static (int Start,int End) SectionRange(string text,string section)
 {
  if(string.IsNullOrWhiteSpace(section)||section=="Вся работа")return(0,text.Length);
  string[] lines=text.Replace("\r\n","\n").Split('\n');int offset=0,start=-1,end=text.Length;
  for(int i=0;i<lines.Length;i++)
  {
   // Offsets come from the original text, so they stay correct when CRLF endings are split away;
   // the last line ends at the text length.
   int lineStart=offset;offset=text.IndexOf('\n',offset)+1;if(offset==0)offset=text.Length;
   string trimmed=lines[i].Trim();
   if(trimmed.Equals(section.Trim(),StringComparison.OrdinalIgnoreCase))
   {if(start>=0)return(-1,-1);start=lineStart+lines[i].IndexOf(trimmed,StringComparison.Ordinal);}
   else if(start>=0&&end==text.Length&&(GostDocumentFormatting.IsStructuralHeading(trimmed)||(!GostDocumentFormatting.IsNumberedProseLine(lines,i)&&GostDocumentFormatting.Classify(trimmed,new())==AcademicLineKind.SectionHeading)))end=lineStart;
  }
  return start>=0?(start,end):(-1,-1);
 }
}

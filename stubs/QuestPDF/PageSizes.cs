// Stand-in for the QuestPDF package (not served here): standard page sizes in points, drawn with PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

// Stand-in for the QuestPDF package (not served here): lays out the described pages (column, padding, centring, wrapped lines, page breaks) and draws them with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal sealed class Element : IContainer
{
    public bool Center;
    public float PaddingTop, PaddingBottom;
    public object? Child;
}

internal sealed class PdfRenderer
{
    private readonly PdfDocument _pdf;
    private readonly PageDescriptor _page;
    private XGraphics _gfx = null!;
    private double _y;

    private PdfRenderer(PdfDocument pdf, PageDescriptor page)
    {
        _pdf = pdf;
        _page = page;
        NewPage();
    }

    private double ContentWidth => _page.PageSize.Width - 2 * _page.MarginPoints;
    private double Bottom => _page.PageSize.Height - _page.MarginPoints;

    public static void Render(Document document, string path)
    {
        SystemFontResolver.Register();
        using var pdf = new PdfDocument();
        foreach (var page in document.Pages)
        {
            var renderer = new PdfRenderer(pdf, page);
            renderer.Draw(page.Root, center: false);
            renderer._gfx.Dispose();
        }
        pdf.Save(path);
    }

    private void NewPage()
    {
        _gfx?.Dispose();
        var pdfPage = _pdf.AddPage();
        pdfPage.Width = XUnit.FromPoint(_page.PageSize.Width);
        pdfPage.Height = XUnit.FromPoint(_page.PageSize.Height);
        _gfx = XGraphics.FromPdfPage(pdfPage);
        _y = _page.MarginPoints;
    }

    private void Draw(Element element, bool center)
    {
        center |= element.Center;
        _y += element.PaddingTop;
        if (element.Child is ColumnDescriptor column)
        {
            for (var i = 0; i < column.Items.Count; i++)
            {
                if (i > 0)
                    _y += column.SpacingPoints;
                Draw(column.Items[i], center);
            }
        }
        else if (element.Child is TextSpanDescriptor text)
        {
            DrawText(text, center);
        }
        _y += element.PaddingBottom;
    }

    private void DrawText(TextSpanDescriptor text, bool center)
    {
        var size = text.Size ?? _page.TextStyle.Size ?? 12f;
        // Шрифт встраивается целиком: подмножество PDFsharp теряет составные глифы (Ё, Ы, Й).
        var font = new XFont(SystemFontResolver.Family, size, text.IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
        var lineHeight = font.GetHeight();
        foreach (var paragraph in text.Text.Replace("\r\n", "\n").Replace('\t', ' ').Split('\n'))
        {
            foreach (var line in Wrap(paragraph, font))
            {
                // A line taller than a whole page is drawn at the top of a fresh page and
                // overflows it, whereas QuestPDF throws a layout exception for content that can
                // never fit.
                if (_y + lineHeight > Bottom && _y > _page.MarginPoints)
                    NewPage();
                var x = _page.MarginPoints + (center ? (ContentWidth - Measure(line, font)) / 2 : 0);
                _gfx.DrawString(line, font, XBrushes.Black, x, _y, XStringFormats.TopLeft);
                _y += lineHeight;
            }
        }
    }

    // Перенос по словам; слово шире строки режется по символам.
    private IEnumerable<string> Wrap(string paragraph, XFont font)
    {
        var line = string.Empty;
        foreach (var word in paragraph.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Measure(candidate, font) <= ContentWidth)
            {
                line = candidate;
                continue;
            }
            if (line.Length > 0)
                yield return line;
            line = word;
            while (line.Length > 1 && Measure(line, font) > ContentWidth)
            {
                var cut = line.Length - 1;
                while (cut > 1 && Measure(line[..cut], font) > ContentWidth)
                    cut--;
                yield return line[..cut];
                line = line[cut..];
            }
        }
        yield return line;
    }

    private double Measure(string text, XFont font) => _gfx.MeasureString(text, font).Width;
}

// Шрифт с кириллицей берётся из системной папки шрифтов: DejaVu Sans (Linux, пакет fonts-dejavu-core) или Arial (Windows).
internal sealed class SystemFontResolver : IFontResolver
{
    public const string Family = "QuestPDF Sans";
    private static readonly SystemFontResolver Instance = new();
    private static readonly Lock Gate = new();

    public static void Register()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = Instance;
        }
    }

    /// <summary>
    /// The family name and italic flag are ignored: every span uses one system font in Regular or
    /// Bold, while QuestPDF uses the font family and italic style set on the text.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "Bold" : "Regular");

    public byte[] GetFont(string faceName)
    {
        var bold = faceName == "Bold";
        var path = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), bold ? "arialbd.ttf" : "arial.ttf")
            : $"/usr/share/fonts/truetype/dejavu/DejaVuSans{(bold ? "-Bold" : "")}.ttf";
        if (!File.Exists(path))
            throw new FileNotFoundException("Шрифт с кириллицей для PDF не найден (Linux: apt-get install fonts-dejavu-core).", path);
        return File.ReadAllBytes(path);
    }
}

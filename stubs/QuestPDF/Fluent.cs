// Stand-in for the QuestPDF package (not served here): the fluent descriptors PdfService builds (document, page, column, text), drawn with PDFsharp.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    /// <summary>
    /// Nothing here checks Settings.License, whereas QuestPDF throws at generation when no license
    /// has been set.
    /// </summary>
    public void GeneratePdf(string filePath) => PdfRenderer.Render(this, filePath);
}

public static class DocumentContainerExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Pages.Add(page);
        return document;
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal Element Root { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = value.ToPoints(unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

    public IContainer Content() => Root;
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => new() { Size = value };
}

public sealed class ColumnDescriptor
{
    internal float SpacingPoints { get; private set; }
    internal List<Element> Items { get; } = [];

    public void Spacing(float value, Unit unit = Unit.Point) => SpacingPoints = value.ToPoints(unit);

    public IContainer Item()
    {
        var item = new Element();
        Items.Add(item);
        return item;
    }
}

public sealed class TextSpanDescriptor
{
    internal string Text { get; }
    internal bool IsBold { get; private set; }
    internal float? Size { get; private set; }

    internal TextSpanDescriptor(string text) => Text = text;

    public TextSpanDescriptor Bold()
    {
        IsBold = true;
        return this;
    }

    public TextSpanDescriptor FontSize(float value)
    {
        Size = value;
        return this;
    }
}

public static class ElementExtensions
{
    public static IContainer AlignCenter(this IContainer container)
    {
        ((Element)container).Center = true;
        return container;
    }

    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point)
    {
        var element = (Element)container;
        element.PaddingTop += value.ToPoints(unit);
        element.PaddingBottom += value.ToPoints(unit);
        return container;
    }

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point)
    {
        ((Element)container).PaddingTop += value.ToPoints(unit);
        return container;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        ((Element)container).Child = column;
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        // Assigning Child overwrites any earlier child in this stub, here and in Column, whereas
        // QuestPDF throws when a single-child container gets a second child.
        var span = new TextSpanDescriptor(text ?? string.Empty);
        ((Element)container).Child = span;
        return span;
    }
}

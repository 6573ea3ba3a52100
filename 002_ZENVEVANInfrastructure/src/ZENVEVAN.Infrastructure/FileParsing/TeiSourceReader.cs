/*
 * Turns TEI XML bytes into source sections. The document is loaded with restricted reader
 * settings, then the first text descendant of the first TEI element is walked in document order.
 * The latest head labels the blocks that follow it, and each outermost block element becomes one
 * section. Failures surface as InvalidDataException codes.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ZENVEVAN.Infrastructure.FileParsing;

public static class TeiSourceReader
{
    public static SourceExtraction Read(byte[] bytes, CancellationToken token)
    {
        using var stream = new MemoryStream(bytes, false);
        // With DTDs prohibited and no resolver, nothing external is fetched; going over the
        // character limit raises XmlException, which the catch below reports as invalid_tei_xml.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 10_485_760,
            MaxCharactersFromEntities = 0,
            IgnoreComments = true
        });
        XDocument document;
        try
        {
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (XmlException)
        {
            throw new InvalidDataException("invalid_tei_xml");
        }
        var root = document.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals("TEI", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("invalid_tei_xml");
        var text = root.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals("text", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("invalid_tei_xml");
        var sections = new List<SourceSection>();
        var heading = "Статья";
        var counter = 0;
        foreach (var n in text.Descendants())
        {
            token.ThrowIfCancellationRequested();
            // Counts every visited node, not only blocks; node 50,001 aborts the read, and the
            // count also serves as the block number in section titles.
            if (++counter > 50_000) throw new InvalidDataException("source_too_complex");
            var local = n.Name.LocalName.ToLowerInvariant();
            if (local == "head")
            {
                heading = n.Value.Trim();
                if (heading.Length > 200) heading = heading[..200];
            }
            if (local is "p" or "formula" or "table" or "figdesc" or "biblstruct" or "list")
            {
                // Skips blocks nested in another block, because an outer element's Value already
                // includes their text.
                if (n.Ancestors().Any(a => a != text && a.Name.LocalName.ToLowerInvariant() is "p" or "formula" or "table" or "list" or "biblstruct")) continue;
                // Tables keep only child elements named row; a row with cells A and B gives the
                // line "A | B".
                var value = local == "table" ? string.Join("\n", n.Descendants().Where(x => x.Name.LocalName == "row").Select(row => string.Join(" | ", row.Elements().Select(c => c.Value)))) : n.Value;
                if (!string.IsNullOrWhiteSpace(value)) sections.Add(new SourceSection(null, $"{heading} · TEI блок {counter}", value.Trim()));
            }
        }
        if (sections.Count == 0) throw new InvalidDataException("source_text_unavailable");
        return new SourceExtraction(sections, null, 0);
    }
}

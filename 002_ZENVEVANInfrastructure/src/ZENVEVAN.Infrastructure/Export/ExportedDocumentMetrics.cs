/*
 * Immutable records that carry character, scalar, non-whitespace and word counts for main and body
 * text, along with page figures and the fonts, blocks, tables and formulas found in a DOCX.
 */
using System.IO.Compression;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.FileParsing;

namespace ZENVEVAN.Infrastructure.Export;

public sealed record ContentTextMetrics(int Utf16Characters, int UnicodeScalars, int NonWhitespaceScalars, int Words);

public sealed record ExportedDocumentMetrics(ContentTextMetrics MainText, ContentTextMetrics AllBodyText, int? PhysicalPages, string PaginationState, int ExplicitPageBreaks);

public sealed record DocxContentInspection(ExportedDocumentMetrics Metrics, IReadOnlyList<string> MainBlocks, string[] FontFamilies, int Tables, int Formulas);

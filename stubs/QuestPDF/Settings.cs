// Stand-in for the QuestPDF package (not served here): global settings of the fluent API whose documents are drawn with PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Лицензия QuestPDF; замена на PDFsharp (MIT) её только хранит.</summary>
    public static LicenseType? License { get; set; }
}

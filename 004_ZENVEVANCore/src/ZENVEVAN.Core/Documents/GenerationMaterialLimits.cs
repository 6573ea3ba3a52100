/*
 * Defines byte limits for generation material, counted as UTF-8 bytes rather than characters, and
 * checks whether material plus requirements fit.
 */
using System.Text;

namespace ZENVEVAN.Core.Documents;

public static class GenerationMaterialLimits
{
    public const int MaxBytes = 10 * 1024 * 1024;
    public const long MaxJsonRequestBytes = 64L * 1024 * 1024;
    public const string SizeError = "Общий размер материалов и требований превышает 10 МБ. Уменьшите размер вложений.";

    /// <summary>
    /// Null and empty text count as zero bytes, and a Cyrillic letter counts as two.
    /// </summary>
    public static long Utf8Bytes(string? text) => string.IsNullOrEmpty(text) ? 0 : Encoding.UTF8.GetByteCount(text);

    public static bool Fits(string? material, string? requirements) =>
        Utf8Bytes(material) + Utf8Bytes(requirements) <= MaxBytes;
}

// Stand-in for the QuestPDF package (not served here): base types of the fluent API (units, page size, text style, containers), drawn with PDFsharp.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

public enum Unit { Point, Meter, Centimetre, Millimetre, Feet, Inch, Mil }

public class PageSize(float width, float height, Unit unit = Unit.Point)
{
    public float Width { get; } = width.ToPoints(unit);
    public float Height { get; } = height.ToPoints(unit);
}

public class TextStyle
{
    public static TextStyle Default { get; } = new();
    internal float? Size { get; init; }
}

public interface IDocumentContainer;

public interface IContainer;

internal static class UnitExtensions
{
    public static float ToPoints(this float value, Unit unit) => value * unit switch
    {
        Unit.Meter => 7200f / 2.54f,
        Unit.Centimetre => 72f / 2.54f,
        Unit.Millimetre => 7.2f / 2.54f,
        Unit.Feet => 864f,
        Unit.Inch => 72f,
        Unit.Mil => 0.072f,
        _ => 1f
    };
}

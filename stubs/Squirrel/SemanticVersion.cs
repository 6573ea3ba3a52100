// Stand-in for Clowd.Squirrel (not served here): the version passed to the Squirrel hooks (major.minor.patch[-release]).
namespace Squirrel;

public sealed class SemanticVersion(int major, int minor, int patch, string? release = null)
{
    public int Major { get; } = major;
    public int Minor { get; } = minor;
    public int Patch { get; } = patch;
    public string Release { get; } = release ?? string.Empty;

    public static SemanticVersion Parse(string value)
    {
        var text = value.Trim().TrimStart('v', 'V').Split('+')[0];
        var dash = text.IndexOf('-');
        var numbers = (dash < 0 ? text : text[..dash]).Split('.');
        int Part(int i) => i < numbers.Length ? int.Parse(numbers[i]) : 0;
        return new SemanticVersion(Part(0), Part(1), Part(2), dash < 0 ? null : text[(dash + 1)..]);
    }

    public override string ToString() =>
        Release.Length == 0 ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Release}";
}

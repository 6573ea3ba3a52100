/*
 * Defines the two dropdown choices and classifies a selection by a trimmed, case-sensitive
 * comparison with Other.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Constants for the university dropdown shown in UI dialogs.</summary>
public static class UniversityCatalog
{
    public const string WelreRio = "СПбГЭУ";
    public const string Other = "Иной ВУЗ";
    public const string Default = WelreRio;

    public static readonly IReadOnlyList<string> All = [WelreRio, Other];

    public static bool IsOther(string selectedUniversity) =>
        string.Equals(selectedUniversity?.Trim(), Other, StringComparison.Ordinal);

    /// <summary>
    /// Anything that is not Other, including null, empty or unknown text, counts as WelreRio.
    /// </summary>
    public static bool IsWelreRio(string selectedUniversity) => !IsOther(selectedUniversity);
}

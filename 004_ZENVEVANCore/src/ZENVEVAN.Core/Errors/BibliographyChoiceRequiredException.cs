/*
 * Exception that carries one of a fixed set of source-choice codes as both its message and its
 * Code.
 */
namespace ZENVEVAN.Core.Errors;

public sealed class BibliographyChoiceRequiredException(string code) : Exception(code)
{
    public string Code { get; } = code;
    /// <summary>
    /// The match is exact and case-sensitive against four codes, so any other string, including an
    /// empty one, returns false.
    /// </summary>
    public static bool IsChoiceCode(string value) =>
        value is "SOURCES_CHOICE_REQUIRED_TIMEOUT"
            or "SOURCES_CHOICE_REQUIRED_QUOTA"
            or "SOURCES_CHOICE_REQUIRED_UNAVAILABLE"
            or "SOURCES_CHOICE_REQUIRED_INSUFFICIENT";
}

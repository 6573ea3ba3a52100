/*
 * Picks one of two formatting profiles and exposes the layout rules each one implies: citation
 * style, heading boldness, caption dash and page margins. FromUniversitySettings returns one of
 * two shared static instances, chosen by the settings' IsWelreRio flag.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Formatting;

/// <summary>Профиль оформления: СПбГЭУ или ГОСТ 7.32.</summary>
public sealed class DocumentFormattingProfile
{
    public static DocumentFormattingProfile FromUniversitySettings(UniversityTitlePageSettings settings) =>
        settings.IsWelreRioUniversity ? WelreRio : Gost732;

    public static DocumentFormattingProfile WelreRio { get; } = new() { IsWelreRio = true };

    public static DocumentFormattingProfile Gost732 { get; } = new() { IsWelreRio = false };

    /// <summary>
    /// Defaults to true, so a profile created with new and no initializer behaves like WelreRio.
    /// </summary>
    public bool IsWelreRio { get; init; } = true;

    public bool UseBodyFirstLineIndent => true;

    public bool UseSquareBracketCitations => IsWelreRio;

    public bool BibliographyNumberedEntries => true;

    public bool InsertWordTableOfContents => true;

    public bool UseBoldSectionHeadings => true;

    public bool UseBoldStructuralHeadings => !IsWelreRio;

    public string MediaCaptionDash => IsWelreRio ? " – " : " — ";

    /// <summary>Рабочий ГОСТ СПбГЭУ: 30 / 20 / 20 / 10 мм.</summary>
    public uint MarginLeftTwips => 1701;

    /// <summary>
    /// Margins are in twips, 1440 per inch or about 56.7 per millimetre. So 567 is about 10 mm for
    /// WelreRio and 850 about 15 mm for Gost732.
    /// </summary>
    public uint MarginRightTwips => IsWelreRio ? 567u : 850u;

    public uint MarginVerticalTwips => 1134;
}

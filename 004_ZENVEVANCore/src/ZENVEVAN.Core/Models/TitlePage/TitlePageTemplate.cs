/*
 * Loads the institution branding strings for a title page from a JSON file, keeping the built-in
 * defaults for any field the file leaves out.
 */
using System.IO;
using System.Text.Json;

namespace ZENVEVAN.Core.Models;

/// <summary>
/// Typed load surface for title page institution branding (not the build logic).
/// </summary>
public class TitlePageTemplate
{
    public string University { get; set; } = "САНКТ-ПЕТЕРБУРГСКИЙ ГОСУДАРСТВЕННЫЙ ЭКОНОМИЧЕСКИЙ УНИВЕРСИТЕТ";

    public string Ministry { get; set; } = "МИНОБРНАУКИ РОССИИ";

    public string City { get; set; } = "Санкт-Петербург";

    public string ReportLabel { get; set; } = "ОТЧЕТ";

    /// <summary>
    /// Returns a default instance when the file is missing or the JSON deserializes to null;
    /// malformed JSON makes the deserializer throw.
    /// </summary>
    public static TitlePageTemplate LoadFromJson(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new TitlePageTemplate();
        }

        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<TitlePageTemplate>(json) ?? new TitlePageTemplate();
    }
}

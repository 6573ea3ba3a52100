/*
 * Renders a résumé request as plain text without any remote call. The output starts with the
 * uppercased name and a divider, followed by optional role, summary, skills, experience and
 * education sections, each set off by a blank line. Blank fields and blank items are skipped,
 * sections carry Russian headings, and the whole string is trimmed at the end.
 */
using System.Text;
using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core;

public static class ResumePreviewBuilder
{
    public static string BuildLocalPreview(ResumeRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine(request.FullName.Trim().ToUpperInvariant());
        // The divider width follows the untrimmed name length clamped to 20–40, so a 12-character
        // name gets 20 dashes and a 55-character name gets 40.
        sb.AppendLine(new string('─', Math.Min(40, Math.Max(20, request.FullName.Length))));

        if (!string.IsNullOrWhiteSpace(request.TargetRole))
        {
            sb.AppendLine();
            sb.AppendLine(request.TargetRole.Trim());
        }

        if (!string.IsNullOrWhiteSpace(request.Summary))
        {
            sb.AppendLine();
            sb.AppendLine("О СЕБЕ");
            sb.AppendLine(request.Summary.Trim());
        }

        if (!string.IsNullOrWhiteSpace(request.Skills))
        {
            sb.AppendLine();
            sb.AppendLine("НАВЫКИ");
            sb.AppendLine(request.Skills.Trim());
        }

        // The heading is written whenever the list has items, even if every item is then skipped
        // as blank.
        if (request.Experience.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("ОПЫТ");
            foreach (var item in request.Experience)
            {
                if (string.IsNullOrWhiteSpace(item.Title) && string.IsNullOrWhiteSpace(item.Company))
                {
                    continue;
                }

                sb.AppendLine();
                // Trimming spaces and dashes drops the separator when one side is empty, so a
                // title with no company prints as just the title.
                sb.AppendLine($"{item.Title} — {item.Company}".Trim(' ', '—'));
                if (!string.IsNullOrWhiteSpace(item.Period))
                {
                    sb.AppendLine(item.Period.Trim());
                }

                if (!string.IsNullOrWhiteSpace(item.Description))
                {
                    sb.AppendLine(item.Description.Trim());
                }
            }
        }

        if (request.Education.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("ОБРАЗОВАНИЕ");
            foreach (var item in request.Education)
            {
                if (string.IsNullOrWhiteSpace(item.Institution))
                {
                    continue;
                }

                // Builds "Institution, Degree (Period)", leaving out the degree or period when it
                // is blank.
                var line = item.Institution.Trim();
                if (!string.IsNullOrWhiteSpace(item.Degree))
                {
                    line += $", {item.Degree.Trim()}";
                }

                if (!string.IsNullOrWhiteSpace(item.Period))
                {
                    line += $" ({item.Period.Trim()})";
                }

                sb.AppendLine($"• {line}");
            }
        }

        // The final Trim removes the trailing line break left by the last AppendLine.
        return sb.ToString().Trim();
    }
}

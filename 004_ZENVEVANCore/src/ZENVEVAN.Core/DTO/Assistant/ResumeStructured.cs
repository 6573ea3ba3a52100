/*
 * Holds a resume broken into fields; strings start empty and both lists start as new empty lists,
 * so a fresh instance has no null members.
 */
using System.Collections.Generic;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Структурированное резюме.</summary>
public sealed class ResumeStructured
{
    public string FullName { get; set; } = string.Empty;

    public string TargetRole { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Skills { get; set; } = string.Empty;

    public List<ResumeExperienceItem> Experience { get; set; } = new();

    public List<ResumeEducationItem> Education { get; set; } = new();
}

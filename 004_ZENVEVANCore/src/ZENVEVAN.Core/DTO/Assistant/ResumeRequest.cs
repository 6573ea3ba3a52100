/*
 * Request body for the resume and cover-letter task: personal text fields, a template choice and
 * lists of experience and education rows. On a new instance every string is empty and every list
 * is an empty list, not null. Template starts as Classic and IncludeCoverLetter as false.
 */
using System.Collections.Generic;

namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Запрос задачи «Резюме и cover letter» (POST api/assistant/resume).</summary>
public sealed class ResumeRequest
{
    public string FullName { get; set; } = string.Empty;

    public string TargetRole { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string Skills { get; set; } = string.Empty;

    public bool IncludeCoverLetter { get; set; }

    public ResumeTemplate Template { get; set; } = ResumeTemplate.Classic;

    public List<ResumeExperienceItem> Experience { get; set; } = new();

    public List<ResumeEducationItem> Education { get; set; } = new();
}

/// <summary>Строка опыта работы.</summary>
public sealed class ResumeExperienceItem
{
    public string Title { get; set; } = string.Empty;

    public string Company { get; set; } = string.Empty;

    public string Period { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

/// <summary>Строка образования.</summary>
public sealed class ResumeEducationItem
{
    public string Institution { get; set; } = string.Empty;

    public string Degree { get; set; } = string.Empty;

    public string Period { get; set; } = string.Empty;
}

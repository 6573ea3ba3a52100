/*
 * Holds one block of generated text for a preview, with its start position, line kind, section
 * placement, visibility and linked issue ids, and reports whether its kind is a heading.
 */
using System;
using System.Collections.Generic;
using ZENVEVAN.Core.Formatting;

namespace ZenveVan.Desktop.Services
{
    /// <summary>
    /// Record equality compares IssueIds by reference, so blocks with equal issue lists in
    /// different instances are unequal.
    /// </summary>
    public sealed record GenerationPreviewBlock(
        int Start,
        string Text,

        AcademicLineKind Kind,

        string Section,
        string ParentSection,

        bool IsVisible,

        IReadOnlyList<Guid> IssueIds,

        bool IsTable = false)
    {
        /// <summary>
        /// True for exactly six kinds, including source and appendix headings; any other kind
        /// yields false.
        /// </summary>
        public bool IsHeading =>
            Kind is AcademicLineKind.MainHeading
                 or AcademicLineKind.Heading
                 or AcademicLineKind.ChapterHeading
                 or AcademicLineKind.SubHeading
                    or AcademicLineKind.SourceHeading
                    or AcademicLineKind.AppendixHeading;
    }
}

/*
 * Tests the line recognition behind GOST-style formatting and the review rules built on it.
 * GostDocumentFormatting separates numbered prose from numbered headings and classifies each line.
 * A context object carries state from one line to the next, so a line's kind can depend on what
 * came before it. GenerationReviewRules extracts headings from text, anchors review issues to the
 * position of their quote within the named section, applies replacements, and marks other anchors
 * stale after an edit.
 */
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Formatting;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Tests.Core;

public class GostFormattingTests
{
    /// <summary>
    /// A numbered line that reads as a finished sentence (full clause with a period, or a
    /// semicolon) counts as prose. "1. Введение в тему" has no closing punctuation and stays a
    /// heading. An unnumbered line is never numbered prose.
    /// </summary>
    [Theory]
    [InlineData("1. Анализ показал, что выручка выросла на 12%.", true)]
    [InlineData("2.3. Итоги этапа были подведены;", true)]
    [InlineData("1. Введение в тему", false)]
    [InlineData("Выручка выросла.", false)]
    public void NumberedProseIsNotAHeading(string line, bool prose) =>
        Assert.Equal(prose, GostDocumentFormatting.IsNumberedProseLine([line], 0));

    /// <summary>
    /// Each row uses a fresh context. A single-level number gives a section heading, a two-level
    /// number a subsection heading.
    /// </summary>
    [Theory]
    [InlineData("1. Введение в тему", AcademicLineKind.SectionHeading)]
    [InlineData("1.2 Методы исследования", AcademicLineKind.SubsectionHeading)]
    [InlineData("Введение", AcademicLineKind.StructuralHeading)]
    [InlineData("Таблица 2 — Динамика выручки", AcademicLineKind.TableCaption)]
    [InlineData("- первый пункт", AcademicLineKind.ListItem)]
    [InlineData("Выручка выросла на 12%.", AcademicLineKind.Body)]
    public void ClassifyRecognisesLineKinds(string line, AcademicLineKind kind) =>
        Assert.Equal(kind, GostDocumentFormatting.Classify(line, new AcademicLineClassificationContext()));

    [Fact]
    public void ContextTurnsLinesIntoBibliographyAndAppendixTitle()
    {
        // One context is reused across the lines in order, because each classification changes it.
        // After the bibliography heading, a numbered line becomes a bibliography entry instead of
        // a section heading. The line after the appendix designation becomes its title, and the
        // next line is plain body again.
        var context = new AcademicLineClassificationContext();
        string[] lines = ["СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. Иванов И. И. Экономика. — М., 2020.", "ПРИЛОЖЕНИЕ А", "Анкета опроса", "Текст приложения."];
        Assert.Equal(
            new[] { AcademicLineKind.StructuralHeading, AcademicLineKind.BibliographyEntry, AcademicLineKind.AppendixDesignation, AcademicLineKind.AppendixTitle, AcademicLineKind.Body },
            lines.Select(line => GostDocumentFormatting.Classify(line, context)).ToArray());
    }

    /// <summary>
    /// "Текст." and the numbered sentence are not headings. "2. Практика" appears twice and is
    /// dropped entirely, not kept once.
    /// </summary>
    [Fact]
    public void ReviewHeadingsSkipNumberedProseAndDuplicates() =>
        Assert.Equal(new[] { "ВВЕДЕНИЕ", "1. Теория вопроса", "ЗАКЛЮЧЕНИЕ" }, GenerationReviewRules.Headings(
            "ВВЕДЕНИЕ\nТекст.\n1. Теория вопроса\n1. Первый этап был выполнен полностью.\n2. Практика\n2. Практика\nЗАКЛЮЧЕНИЕ"));

    [Fact]
    public void ReviewAnchorsQuoteInsideSectionAndReplaceStalesOthers()
    {
        // The quote occurs once in the introduction and once in section 1. Searching only inside
        // the named section finds a single hit, its last occurrence. "Вся работа" names no
        // heading, so the whole text is searched, two hits are found, and no anchor is set.
        const string text = "ВВЕДЕНИЕ\nРост выручки.\n1. Теория вопроса\nРост выручки.\nЗАКЛЮЧЕНИЕ\nИтог.";
        var scoped = new GenerationReviewIssue { Section = "1. Теория вопроса", Quote = "Рост выручки." };
        var ambiguous = new GenerationReviewIssue { Section = "Вся работа", Quote = "Рост выручки." };
        var closing = new GenerationReviewIssue { Section = "ЗАКЛЮЧЕНИЕ", Quote = "Итог." };
        var review = GenerationReviewRules.Create(text, [scoped, ambiguous, closing]);

        Assert.Equal(text.LastIndexOf("Рост выручки.", StringComparison.Ordinal), scoped.Start);
        Assert.Null(ambiguous.Start); // цитата встречается дважды — якоря нет

        // The new text is 16 chars against the 13 it replaces. The edited issue becomes Resolved,
        // and the other anchored issue, closing, becomes Stale.
        GenerationReviewRules.Replace(review, scoped, "Падение выручки.");

        Assert.Equal("ВВЕДЕНИЕ\nРост выручки.\n1. Теория вопроса\nПадение выручки.\nЗАКЛЮЧЕНИЕ\nИтог.", review.Text);
        Assert.Equal(("Resolved", "Stale"), (scoped.State, closing.State));
        // Якорь устарел после правки: замена по нему запрещена.
        Assert.Throws<InvalidOperationException>(() => GenerationReviewRules.Replace(review, closing, "Вывод."));
    }
}

/*
 * Tests GenerationVolumeRequirements.InvalidReason, which returns null for an acceptable request
 * or else a single Russian message naming the volume problem. The cases cover the accepted range
 * of physical pages, which operation may use them, and that a request takes only one volume
 * metric. They also check that volume wording inside RequestText agrees with the chosen number.
 * The layout minimum comes from DocumentPageContract.For and is checked both directly and as a
 * conflict reported through InvalidReason.
 */
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Tests.Core;

public class GenerationVolumeTests
{
    private const string Contradiction = "Пожелание об объёме противоречит выбранному значению. Согласуйте их перед генерацией.";

    private static string? Reason(GenerationRequest request) => GenerationVolumeRequirements.InvalidReason(request);

    /// <summary>
    /// 0 and 201 are the first values just outside the accepted 1–200 range.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(201)]
    public void PhysicalPagesOutsideRangeAreRejected(int pages) =>
        Assert.Equal("Укажите от 1 до 200 физических страниц.", Reason(new GenerationRequest { TargetPhysicalPages = pages }));

    [Fact]
    public void PhysicalPagesOnlyForFullWork() =>
        Assert.Equal("Физические страницы задаются только для учебной работы.",
            Reason(new GenerationRequest { Operation = GenerationOperation.Solve, TargetPhysicalPages = 10 }));

    /// <summary>
    /// With FullWork, pages plus characters is two metrics. With Solve, characters alone still
    /// draws the same message, so a character target is accepted only for a full work with no page
    /// target.
    /// </summary>
    [Theory]
    [InlineData(GenerationOperation.FullWork, 10)]
    [InlineData(GenerationOperation.Solve, null)]
    public void CharactersMustBeTheOnlyMetricOfAFullWork(GenerationOperation operation, int? pages) =>
        Assert.Equal("Для учебной работы выберите один ориентир объёма: условные страницы или символы.",
            Reason(new GenerationRequest { Operation = operation, TargetPages = pages, TargetCharacters = 18000 }));

    /// <summary>
    /// Rows: a stated 20, "at least 15" and "at most 5" all clash with 10 chosen pages, while "at
    /// least 8" fits. An exact 18000 characters fits 10 pages but clashes with 20000 chosen
    /// characters. Page wording paired with a character value gets its own message.
    /// </summary>
    [Theory]
    [InlineData("Объём: 20 страниц", 10, null, Contradiction)]
    [InlineData("не менее 15 страниц", 10, null, Contradiction)]
    [InlineData("не более 5 страниц", 10, null, Contradiction)]
    [InlineData("не менее 8 страниц", 10, null, null)]
    [InlineData("ровно 18000 символов", 10, null, null)] // 10 условных страниц = 18 000 символов
    [InlineData("ровно 18000 символов", null, 20000, Contradiction)]
    [InlineData("напиши 10 страниц", null, 18000, "Задайте объём в одной метрике. Точный объём в символах не определяет число страниц.")]
    public void ExplicitVolumeWordingMustAgreeWithChosenValue(string text, int? pages, int? characters, string? expected) =>
        Assert.Equal(expected, Reason(new GenerationRequest { RequestText = text, TargetPages = pages, TargetCharacters = characters }));

    /// <summary>
    /// With no target chosen, the wording in RequestText is not checked at all.
    /// </summary>
    [Fact]
    public void NothingSetIsValidEvenWithVolumeWording() =>
        Assert.Null(Reason(new GenerationRequest { RequestText = "Объём: 20 страниц" }));

    [Theory]
    [InlineData("Курсовая работа", false, 8)] // 3 главы + титул, содержание, введение, заключение + литература
    [InlineData("Курсовая работа", true, 7)]  // без библиографии минимум на страницу меньше
    [InlineData("Реферат", false, null)]
    public void LayoutMinimumFollowsChaptersAndBibliography(string workType, bool noBibliography, int? minimum)
    {
        var request = new GenerationRequest
        {
            WorkType = workType, RequestText = "Главы: 3", TargetPhysicalPages = 7, ContinueWithoutBibliography = noBibliography,
        };
        var contract = DocumentPageContract.For(request, 18000);
        Assert.Equal(minimum, contract.MinimumLayoutPages);
        // A conflict is expected only when the minimum exceeds the 7 physical pages. An equal 7
        // gives none, and a null minimum makes the lifted comparison false, so the essay row
        // expects no conflict.
        Assert.Equal(minimum > 7, contract.Conflict is not null);
    }

    /// <summary>
    /// 5 physical pages fall below the 8-page coursework minimum from the test above. Setting
    /// TargetPages does not lift the conflict.
    /// </summary>
    [Fact]
    public void InvalidReasonReportsLayoutConflict() =>
        Assert.Equal(
            "Физический объём 5 страниц несовместим с оформлением: титул, содержание, разделы и литература требуют не менее 8 страниц. Условные страницы задают только объём текста.",
            Reason(new GenerationRequest { WorkType = "Курсовая работа", RequestText = "Главы: 3", TargetPhysicalPages = 5, TargetPages = 20 }));
}

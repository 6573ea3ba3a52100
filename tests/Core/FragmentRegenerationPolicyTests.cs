/*
 * Tests FragmentRegenerationPolicy on a request built from three known parts: text before the
 * selection, the selection, and text after it. A consistent selection is replaced in place. Each
 * kind of broken selection is refused by ValidSelection and makes both Replace and Prompt throw
 * ArgumentException. The prompt keeps the selection, its neighbours and the instruction but drops
 * context that lies far before the selection.
 */
using Xunit;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;

namespace ZenveVan.Tests.Core;

public class FragmentRegenerationPolicyTests
{
    private const string Before = "Вводный абзац работы. ";
    private const string Selected = "Этот фрагмент нужно переписать.";
    private const string After = " Заключительный абзац.";

    /// <summary>
    /// In this baseline every field agrees: SelectionStart is the length of Before, and
    /// SelectedText is exactly the slice of OriginalText at that range. Each fault case below
    /// breaks that agreement in one respect.
    /// </summary>
    private static GenerationRequest Valid() => new()
    {
        Operation = GenerationOperation.FragmentRegeneration,
        ParentHistoryId = 7,
        OriginalText = Before + Selected + After,
        SelectionStart = Before.Length,
        SelectionLength = Selected.Length,
        SelectedText = Selected,
        FragmentInstruction = "Сделай формальнее",
    };

    [Fact]
    public void ReplaceSwapsOnlyTheSelection()
    {
        var request = Valid();
        Assert.True(FragmentRegenerationPolicy.ValidSelection(request));
        Assert.Equal(Before + "Новый текст." + After, FragmentRegenerationPolicy.Replace(request, "Новый текст."));
    }

    [Theory]
    [InlineData("stale")]
    [InlineData("out_of_range")]
    [InlineData("too_short")]
    [InlineData("no_parent")]
    [InlineData("no_instruction")]
    [InlineData("split_surrogate")]
    public void InvalidSelectionIsRejected(string fault)
    {
        var request = Valid();
        switch (fault)
        {
            // The slice at the selection no longer equals SelectedText, which is how a selection
            // made on an older text looks.
            case "stale": request.OriginalText = Before + Selected.ToUpperInvariant() + After; break;
            // The start sits 5 characters before the end while the length stays at 31, so the
            // range runs past the end of the text.
            case "out_of_range": request.SelectionStart = request.OriginalText.Length - 5; break;
            // SelectedText still matches the 10-character slice, so only the length is at fault.
            // The policy refuses 10 characters but accepts the 31-character baseline.
            case "too_short": request.SelectionLength = 10; request.SelectedText = Selected[..10]; break;
            case "no_parent": request.ParentHistoryId = null; break;
            case "no_instruction": request.FragmentInstruction = ""; break;
            case "split_surrogate":
                // The emoji takes two UTF-16 chars, so index 1 falls between them. SelectedText is
                // cut from that same range, so the split pair is the only fault.
                request.OriginalText = "😀" + Selected + After;
                request.SelectionStart = 1; // середина суррогатной пары
                request.SelectedText = request.OriginalText.Substring(1, Selected.Length);
                break;
        }

        Assert.False(FragmentRegenerationPolicy.ValidSelection(request));
        Assert.Throws<ArgumentException>(() => FragmentRegenerationPolicy.Replace(request, "x"));
        Assert.Throws<ArgumentException>(() => FragmentRegenerationPolicy.Prompt(request));
    }

    [Fact]
    public void PromptCarriesSelectionWithBoundedContext()
    {
        var request = Valid();
        // The prefix is 7 + 1300 = 1307 chars. Shifting SelectionStart by that amount keeps it on
        // the same slice, so the far marker ends up at least 1307 chars before the selection.
        var far = "ДАЛЁКИЙ" + new string('x', 1300);
        request.OriginalText = far + request.OriginalText;
        request.SelectionStart += far.Length;

        var prompt = FragmentRegenerationPolicy.Prompt(request);

        Assert.Contains(Selected, prompt);
        Assert.Contains(Before, prompt);
        // After is compared trimmed, so the check holds whether or not the prompt keeps its
        // leading space.
        Assert.Contains(After.Trim(), prompt);
        Assert.Contains("Сделай формальнее", prompt);
        Assert.DoesNotContain("ДАЛЁКИЙ", prompt); // контекст до — не более 1 200 символов
    }
}

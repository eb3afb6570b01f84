/*
 * Runs the string steps that MarkupParser applies to lesson markup: stripping tags to plain text,
 * splitting aligned blocks at blank lines, attaching image captions, picking the alignment, and
 * sizing the question pane. None of these build a control, so they run without a UI.
 */
using Microsoft.UI.Xaml;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// The string steps that MarkupParser runs on lesson markup before it builds any control.
/// </summary>
public class MarkupHelperTests
{
    [Theory]
    [InlineData("**Bold** and _italic_ <color:red>red</color>", "Bold and italic red")]
    [InlineData("Half is [fraction:1/2] or [fractionString:numerator:x,denominator:y]", "Half is 1/2 or x/y")]
    [InlineData("See [image:Plane, w=0.5]the [math:x^2] and [matrixV1:{\"rows\":[{\"cells\":[\"1\"]}]}]", "See the x^2 and [Matrix]")]
    public void StripMarkupLeavesThePlainText(string markup, string expected)
    {
        // Formatting tags disappear, fractions become "a/b", image tokens are dropped, math keeps
        // its content, and a matrix becomes "[Matrix]".
        Assert.Equal(expected, MarkupParser.StripMarkup(markup));
    }

    [Fact]
    public void AnAlignedBlockWithBlankLinesIsSplitIntoOneBlockPerParagraph()
    {
        // Blank lines split the block whether they arrive as escaped "\n" text or as real CRLF
        // line breaks.
        Assert.Equal("<center>a</center>\n\n<center>b</center>", MarkupParser.PreprocessEscapedNewlines("<center>a\\n\\nb</center>"));
        Assert.Equal("<right>a</right>\n\n<right>b</right>", MarkupParser.PreprocessEscapedNewlines("<right>a\r\n\r\nb</right>"));
    }

    [Fact]
    public void ImagesGetTheirCaptionAndTheirOwnParagraph()
    {
        // A centered line right after an image becomes that image's caption.
        Assert.Equal("[image:Jet, w=0.5,caption:_The jet_]", MarkupParser.MergeImageCaptions("[image:Jet, w=0.5]\n<center>_The jet_</center>"));
        // Outside any tag, an image line gets a blank line before and after it.
        Assert.Equal("Text\n\n[image:A]\n\nMore", MarkupParser.NormalizeStandaloneImageParagraphs("Text\n[image:A]\nMore"));
        // Inside an open tag the newline stays as it is.
        Assert.Equal("<center>Text\n[image:A]\n</center>", MarkupParser.NormalizeStandaloneImageParagraphs("<center>Text\n[image:A]\n</center>"));
    }

    [Theory]
    [InlineData("plain", TextAlignment.Left)]
    [InlineData("<right>a</right> <center>b</center>", TextAlignment.Center)]
    [InlineData("[right]a[/right]", TextAlignment.Right)]
    public void CenterWinsOverRightAndRightOverLeft(string markup, TextAlignment expected)
    {
        // The tag is recognized in both angle-bracket and square-bracket forms.
        Assert.Equal(expected, MarkupParser.GetTextAlignment(markup));
    }

    [Theory]
    [InlineData(1200, 0.4, true, 450)]
    [InlineData(1200, 0.4, false, 690)]
    [InlineData(1000, 0.9, true, 620)]
    [InlineData(0, 0.5, true, 0)]
    public void TheQuestionPaneTakesItsClampedShareLessPadding(double host, double guideline, bool left, double expected)
    {
        // The first two expected values fit 1200 × 0.4 = 480, less 30 gives 450 for the left pane,
        // and 1200 − 480 − 30 = 690 for the other side; a host width of 0 gives 0.
        Assert.Equal(expected, MarkupParser.GetQuestionPaneWidth(host, guideline, left), 6);
    }
}

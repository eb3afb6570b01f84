/*
 * Checks MatrixV1Contract: how PrepareForRendering replaces matrixV1 tokens with numbered
 * references and their parsed rows, and which error category ValidateMarkupText returns for each
 * kind of bad token or unknown capability.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// The matrix tokens in lesson markup, as MarkupParser prepares them before rendering.
/// </summary>
public class MarkupMatrixTests
{
    private const string TwoByTwo = """[matrixV1:{"rows":[{"cells":["1","2"]},{"cells":["3","4"]}]}]""";

    [Fact]
    public void PreparingReplacesEachTokenWithANumberedReference()
    {
        // Tokens are numbered from 0 in the order they appear in the text.
        var prepared = MatrixV1Contract.PrepareForRendering("A " + TwoByTwo + " and [matrixV1:{\"rows\":[]}] end");

        Assert.Equal("A [matrixV1Ref:0] and [matrixV1Ref:1] end", prepared.Text);
        // Values maps each reference index to the matrix rows, and the first row here is "1", "2".
        Assert.Equal(new[] { "1", "2" }, prepared.Values[0].ToArray()[0]);
        // The empty matrix keeps its reference but has no value, so the fallback is drawn.
        Assert.False(prepared.Values.ContainsKey(1));
    }

    [Theory]
    [InlineData("Plain text", null)]
    [InlineData("M = " + TwoByTwo, null)]
    [InlineData("[matrix:1,2]", MatrixV1ErrorCategory.UnsupportedToken)]
    [InlineData("""[matrixV1:{"rows":[{"cells":["1"]}]""", MatrixV1ErrorCategory.MalformedPayload)]
    [InlineData("""[matrixV1:{"rows":[{"cells":[1]}]}]""", MatrixV1ErrorCategory.InvalidCellType)]
    [InlineData("""[matrixV1:{"rows":[{"cells":["1"," "]}]}]""", MatrixV1ErrorCategory.EmptyCell)]
    [InlineData("""[matrixV1:{"rows":[{"cells":["1","2"]},{"cells":["3"]}]}]""", MatrixV1ErrorCategory.RaggedRows)]
    public void ValidationNamesTheFirstFault(string text, MatrixV1ErrorCategory? expected)
    {
        // A null category means the text is valid, with or without tokens. Each other case hits a
        // different check: the old matrix token, an unclosed payload, a numeric cell, a
        // whitespace-only cell, and rows of unequal length.
        Assert.Equal(expected, MatrixV1Contract.ValidateMarkupText(text, null, out _));
    }

    [Fact]
    public void AnUnknownRequiredCapabilityIsReported()
    {
        // With "matrixV1" as the required capability, the text is accepted and its one matrix is
        // returned through the out parameter.
        Assert.Null(MatrixV1Contract.ValidateMarkupText(TwoByTwo, new[] { "matrixV1" }, out var matrices));
        Assert.Single(matrices);
        // An unknown capability is reported even for text with no tokens.
        Assert.Equal(MatrixV1ErrorCategory.UnsupportedCapability, MatrixV1Contract.ValidateMarkupText("x", new[] { "chemistry" }, out _));
    }
}

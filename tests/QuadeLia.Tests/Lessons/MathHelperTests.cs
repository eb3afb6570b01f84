/*
 * Checks the input checks of FractionHelper and MatrixHelper, and the placeholder or one-cell
 * fallback each helper produces when input is missing or ragged.
 */
using QuadeLia.Extensions.Math;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// The input checks and fallbacks of the fraction and matrix helpers that lesson markup uses.
/// </summary>
public class MathHelperTests
{
    [Theory]
    [InlineData("1", "2", true)]
    [InlineData("x", "0", false)]
    [InlineData(" ", "2", false)]
    [InlineData("1", null, false)]
    public void AFractionNeedsBothPartsAndANonZeroDenominator(string numerator, string denominator, bool expected)
    {
        // A zero denominator, a blank numerator and a null denominator each make the check fail.
        Assert.Equal(expected, FractionHelper.ValidateFractionInput(numerator, denominator));
    }

    [Fact]
    public void MissingFractionPartsShowAsPlaceholders()
    {
        Assert.Equal("3/4", FractionHelper.CreateFractionElement("3", "4").DisplayText);
        // A missing part is shown as "?", and a mixed number with no whole part shows 0.
        Assert.Equal("1/?", FractionHelper.CreateFractionElement("1", null!).DisplayText);
        Assert.Equal("0 1/?", FractionHelper.CreateMixedNumber(null!, "1", null!).DisplayText);
    }

    /// <summary>
    /// Cases in order: a full 2x2, ragged rows, a null cell, a row with no cells, and no rows at
    /// all; only the first one is valid.
    /// </summary>
    public static TheoryData<string[][], bool> Matrices => new()
    {
        { new[] { new[] { "1", "2" }, new[] { "3", "4" } }, true },
        { new[] { new[] { "1", "2" }, new[] { "3" } }, false },
        { new[] { new[] { "1", null! } }, false },
        { new[] { System.Array.Empty<string>() }, false },
        { System.Array.Empty<string[]>(), false },
    };

    [Theory]
    [MemberData(nameof(Matrices))]
    public void AMatrixMustBeRectangularWithNoMissingCells(string[][] matrix, bool expected)
    {
        Assert.Equal(expected, MatrixHelper.ValidateMatrixInput(matrix));
    }

    [Fact]
    public void ARaggedMatrixElementFallsBackToOneQuestionMark()
    {
        Assert.Equal("2x2", MatrixHelper.CreateMatrixElement(new[] { new[] { "1", "2" }, new[] { "3", "4" } }).Dimensions);
        // The ragged rows do not throw; the element becomes a single "?" cell and is reported as a
        // scalar.
        var fallback = MatrixHelper.CreateMatrixElement(new List<List<string>> { new() { "1", "2" }, new() { "3" } });
        Assert.Equal("?", fallback.GetElement(0, 0));
        Assert.True(fallback.IsScalar);
    }
}

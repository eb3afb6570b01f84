/*
 * Reads review answers from JSON in which a plain string and an older object holding a "matrix"
 * array of rows sit in the same list.
 */
using System.Text.Json;
using QuadeLia.Models;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// Review answers read from a lesson's saved JSON, as CloudLessonLoaderService reads them.
/// </summary>
public class ReviewQuestionAnswerConverterTests
{
    [Fact]
    public void AnOlderMatrixSavedAsPlainRowsIsReadAsThatMatrix()
    {
        // Both the converter for one answer and the converter for the list are registered.
        var options = new JsonSerializerOptions { Converters = { new ReviewQuestionAnswerConverter(), new ReviewQuestionAnswerListConverter() } };

        var answers = JsonSerializer.Deserialize<List<ReviewQuestionAnswer>>("""["7", {"matrix": [["1", "2"], ["3", "4"]]}]""", options)!;

        Assert.Equal("7", answers[0].Text);
        Assert.True(answers[1].IsMatrix);
        // The second row of the matrix is read back exactly as it was written.
        Assert.Equal(new[] { "3", "4" }, answers[1].Matrix![1]);
    }
}

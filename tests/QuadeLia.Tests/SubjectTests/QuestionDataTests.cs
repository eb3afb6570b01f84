/*
 * Checks the question banks bundled beside the test assembly along two paths: the admission step a
 * content update runs before swapping a cached bank, and the conversion of a deserialized
 * CloudTestQuestion into a test question. BankJson reads each bank from the fixed
 * testQuestions/<folder>/questions.json layout. The admission tests pin down three outcomes: a
 * bank accepted whole, a bank with its bad entries quarantined and the rest re-serialized, and a
 * bank refused because nothing in it can be admitted.
 */
using System.Text.Json;
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.SubjectTests;

/// <summary>
/// The bundled question banks (Views/Tests/CloudTestData beside the test assembly) as the content
/// update admits them and as the loader turns them into test questions.
/// </summary>
public class QuestionDataTests
{
    /// <summary>
    /// Resolves against AppContext.BaseDirectory, so the banks must be copied into the test output
    /// folder. A missing file throws from ReadAllText and fails the test.
    /// </summary>
    private static string BankJson(string folder) =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Views", "Tests", "CloudTestData", "testQuestions", folder, "questions.json"));

    [Theory]
    [InlineData("math")]
    [InlineData("rct")]
    [InlineData("mct")]
    [InlineData("anit")]
    public void ShippedBanksAreAdmittedWhole(string folder)
    {
        var admission = MatrixV1QuestionValidator.AdmitCandidateBankForCacheSwap(BankJson(folder));

        Assert.True(admission.BankAccepted);
        // Here a null FilteredJson goes with every entry being admitted. The next test gets
        // filtered JSON back once entries are dropped.
        Assert.Null(admission.FilteredJson);
        Assert.Equal(admission.TotalCount, admission.AdmittedCount);
    }

    [Fact]
    public void BrokenMatrixIsQuarantinedButAnUnknownCapabilityStays()
    {
        // Four entries, each a separate case. q_math_1's second answer holds a matrix whose rows
        // have two cells and one cell. q_math_2 requires a capability, q_math_3 holds a one-cell
        // matrix, and the bare 7 is not a question object.
        const string json = """
            [
              {"questionId":"q_math_1","content":{"questionText":"Sum?","answers":[{"id":"a","text":"1"},{"id":"b","text":"[matrixV1:{\"rows\":[{\"cells\":[\"1\",\"2\"]},{\"cells\":[\"3\"]}]}]"}]}},
              {"questionId":"q_math_2","content":{"questionText":"Plot?","requiredCapabilities":["graph3d"]}},
              {"questionId":"q_math_3","content":{"questionText":"[matrixV1:{\"rows\":[{\"cells\":[\"1\"]}]}]"}},
              7
            ]
            """;

        var admission = MatrixV1QuestionValidator.AdmitCandidateBankForCacheSwap(json);

        Assert.True(admission.BankAccepted);
        // TotalCount counts every array element, the 7 included. Four in and two kept means two
        // were quarantined.
        Assert.Equal(4, admission.TotalCount);
        Assert.Equal(2, admission.AdmittedCount);
        // The diagnostic names the question id, the JSON path down to the answer (answers[1] is
        // the zero-based second answer) and a category, with no payload text.
        Assert.Equal("question=q_math_1; field=content.answers[1].text; category=ragged_rows", admission.RepresentativeFailure!.SafeDiagnostic);
        // With two entries quarantined, index 1 is the bare 7, reported as MalformedPayload, and
        // q_math_1 sits at index 0.
        Assert.Equal(MatrixV1ErrorCategory.MalformedPayload, admission.QuarantinedFailures[1].ErrorCategory);
        using var filtered = JsonDocument.Parse(admission.FilteredJson!);
        // The survivors keep their original order, and an unknown capability alone does not get an
        // entry quarantined.
        Assert.Equal(new[] { "q_math_2", "q_math_3" }, filtered.RootElement.EnumerateArray().Select(e => e.GetProperty("questionId").GetString()));
    }

    /// <summary>
    /// An empty array, an empty questions list inside an object, and unparsable text each give
    /// BankAccepted false.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"questions\":[]}")]
    [InlineData("not json")]
    public void ABankWithNothingToAdmitIsRejected(string json)
    {
        Assert.False(MatrixV1QuestionValidator.AdmitCandidateBankForCacheSwap(json).BankAccepted);
    }

    [Fact]
    public void CloudQuestionsBecomeTestQuestionsWithTheirAnswerOrderAndLesson()
    {
        var questions = JsonSerializer.Deserialize<List<CloudTestQuestion>>(BankJson("math"))!;
        var matrix = questions.Single(q => q.QuestionId == "q_math_0004").ToTestQuestion();

        // q_math_0004 is answered by D, and its correct answer text keeps the matrixV1 marker
        // through conversion.
        Assert.Equal(CorrectAnswer.AnswerD, matrix.CorrectAnswer);
        Assert.Equal(QuestionDifficulty.Moderate, matrix.Difficulty);
        Assert.Equal(new[] { TestSubject.MathKnowledgeSkills }, matrix.Subject);
        Assert.Equal(TestQuestionRelatedLesson.Matrices, matrix.RelatedQuestion);
        Assert.StartsWith("[matrixV1:", matrix.GetCorrectAnswerText());

        // Answers stored out of order are sorted by id; the subject comes from the id when missing.
        var shuffled = JsonSerializer.Deserialize<CloudTestQuestion>("""
            {"questionId":"q_anit_9","content":{"answers":[{"id":"c","text":"C"},{"id":"a","text":"A"},{"id":"b","text":"B"}],"correctAnswer":"answerC","difficulty":"Very-Hard"}}
            """)!.ToTestQuestion();
        // The answers arrive as c, a, b and come out A, B, C, so answerC still points at the text
        // C after sorting.
        Assert.Equal(new[] { "A", "B", "C" }, shuffled.Answers);
        Assert.Equal(CorrectAnswer.AnswerC, shuffled.CorrectAnswer);
        // The hyphenated Very-Hard maps to VeryHard.
        Assert.Equal(QuestionDifficulty.VeryHard, shuffled.Difficulty);
        // The anit segment of q_anit_9 selects AviationNauticalInformation, and the related
        // product becomes ASTB.
        Assert.Equal(new[] { TestSubject.AviationNauticalInformation }, shuffled.Subject);
        Assert.Equal(new[] { ProductTests.ASTB }, shuffled.RelatedProduct);
    }
}

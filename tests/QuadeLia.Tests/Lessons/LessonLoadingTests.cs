/*
 * Loads the lesson data bundled beside the test assembly through the CloudLessonLoaderService
 * singleton and LessonLoaderService. The tests check lesson order, review questions, per-subject
 * counts from the catalog, and a downloaded file overriding a bundled lesson. Because the
 * singleton caches its results, each test clears the cache before it loads anything.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Lessons;

/// <summary>
/// The shipped lesson data (Views/Syllabus/CloudLessonData beside the test assembly), read the
/// way the lesson list, the lesson screen and the syllabus counts read it. The override test sets
/// XDG_DATA_HOME (where the downloaded content lives on Linux), so it runs alone.
/// </summary>
[CollectionDefinition(nameof(LessonLoadingTests), DisableParallelization = true)]
[Collection(nameof(LessonLoadingTests))]
public class LessonLoadingTests
{
    [Fact]
    public async Task BundledLessonsLoadInOrderingFileOrderWithTheirReviewQuestions()
    {
        // The singleton's cache may hold data from another test, including the override test, so
        // it is cleared before this test reads.
        CloudLessonLoaderService.Instance.ClearCache();

        var overview = await CloudLessonLoaderService.Instance.LoadLessonsForSubjectAsync(Subject.Overview);
        // The ordering file lists Introduction first, though "ASTB..." sorts first by title.
        Assert.Equal(new[] { "Introduction", "ASTB and OAR Specifics" }, overview.Select(l => l.LessonTitle));
        // The abbreviated title is a separate field in the data; this one is shorter than the full
        // title.
        Assert.Equal("ASTB and OAR", overview[1].AbreviatedLessonTitle);
        Assert.Equal("answerB", overview[0].ReviewQuestions[0].CorrectAnswer);

        var math = await CloudLessonLoaderService.Instance.LoadLessonAsync("types of numbers", Subject.MathSkills);
        Assert.NotNull(math);
        Assert.Equal(Subject.MathSkills, math!.Subject);
        // The second review question's first answer is a matrix, and its answer texts include the
        // "Matrix 2x2" label.
        Assert.True(math.ReviewQuestions[1].Answers[0].IsMatrix);
        Assert.Contains("Matrix 2x2", math.ReviewQuestions[1].AnswerTexts!);
    }

    [Fact]
    public async Task LessonCountsPerSubjectComeFromTheCatalog()
    {
        CloudLessonLoaderService.Instance.ClearCache();
        // The counts come from the catalog snapshot, which is cached separately, so it is
        // invalidated as well as the lesson cache.
        LessonCatalogSnapshotService.Instance.Invalidate();

        var counts = await new LessonLoaderService().GetAllLessonCountsAsync();

        Assert.Equal(2, counts[Subject.Overview]);
        Assert.Equal(2, counts[Subject.MathSkills]);
        // A subject with no bundled lessons still has an entry in the result, with a count of 0.
        Assert.Equal(0, counts[Subject.BIRV]);
        var titles = await new LessonLoaderService().LoadLessonTitlesAsync(Subject.MathSkills);
        // Titles carry the full lesson id, with a subject prefix and a numeric suffix.
        Assert.Equal("lesson_mathSkills_types_of_numbers_023", titles[0].LessonId);
    }

    [Fact]
    public async Task ADownloadedLessonReplacesTheBundledOneWithTheSameId()
    {
        // The previous value is kept so that the finally block can restore it; a null value there
        // removes the variable again.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dataHome = Path.Combine(Path.GetTempPath(), "quadelia-lessons-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            // The download path is resolved after the variable is set, so it falls under the temp
            // data home.
            var downloaded = Path.Combine(CloudSyncPaths.GetCloudSchemaDataPath(), "lessons", "all_lessons.json");
            Directory.CreateDirectory(Path.GetDirectoryName(downloaded)!);
            // The file uses the same lesson id as the bundled Introduction with version 3, which
            // makes it the override.
            File.WriteAllText(downloaded, """
                {"lessons":{"lesson_overview_introduction_003":{"version":3,"content":{"subject":"overview",
                "lessonTitle":"Introduction (updated)","lessonText":"New text"},"reviewQuestions":[]}}}
                """);
            // The cache is cleared after the file is written, so the next load reads the new file.
            CloudLessonLoaderService.Instance.ClearCache();

            var overview = await CloudLessonLoaderService.Instance.LoadLessonsForSubjectAsync(Subject.Overview);

            // The updated lesson keeps its place in the ordering file, and only its content
            // changes.
            Assert.Equal(new[] { "Introduction (updated)", "ASTB and OAR Specifics" }, overview.Select(l => l.LessonTitle));
            Assert.Equal("New text", overview[0].LessonText);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            // The cache is cleared again so that later tests do not see the overridden lesson.
            CloudLessonLoaderService.Instance.ClearCache();
            if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
        }
    }
}

/*
 * Covers the UAV rules that need no screen: building a result from answered targets, random
 * headings and targets, and settings kept in a JSON file. The constructor points the shared
 * settings at a file in this test's temp folder, turns saving on and reloads. Dispose clears the
 * override so later users fall back to the default path.
 */
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Uav;

/// <summary>UAVSettings is one shared instance, so the classes that touch it run one at a time.</summary>
[CollectionDefinition("UAVSettings", DisableParallelization = true)]
public class UavSettingsCollection
{
}

/// <summary>The UAV rules that run here: picking a round, the result from a session's answers,
/// and the saved settings.</summary>
[Collection("UAVSettings")]
public class UavTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadelia-uav-" + Guid.NewGuid().ToString("N"));

    public UavTests()
    {
        // Set before the reload so it reads the temp path, whose folder does not exist yet.
        UAVSettings.FilePathOverride = Path.Combine(_folder, "uav_settings.json");
        UAVSettings.Instance.SuppressSave = false;
        UAVSettings.Instance.ReloadFromDisk();
    }

    public void Dispose()
    {
        UAVSettings.FilePathOverride = null;
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Timestamps are fixed offsets from one instant, so the session duration is the last offset
    /// minus the first.
    /// </summary>
    private static TargetData Answer(Guid session, bool correct, double reaction, int secondsIn) => new()
    {
        TestSessionId = session,
        IsCorrect = correct,
        ReactionTime = reaction,
        Timestamp = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc).AddSeconds(secondsIn),
    };

    [Fact]
    public void TheResultCountsHitsAndAveragesOnlyCorrectReactions()
    {
        var session = Guid.NewGuid();
        // Three answers at 0, 5 and 12 seconds: two correct at 1.2 and 1.905 seconds, one wrong at
        // 0.4.
        var result = UAVTestResult.CreateFromTargetData(new List<TargetData>
        {
            Answer(session, true, 1.2, 0),
            Answer(session, false, 0.4, 5),
            Answer(session, true, 1.905, 12),
        });

        Assert.Equal(session, result.TestSessionId);
        Assert.Equal(3, result.TotalQuestions);
        Assert.Equal(2, result.CorrectAnswers);
        // Two of three correct is 66.67 percent, checked to six places.
        Assert.Equal(200.0 / 3, result.AccuracyPercent, 6);
        // Only correct answers count toward the average: (1.2 + 1.905) / 2 = 1.5525, which comes
        // back as 1.55. Fastest and slowest include the wrong answer's 0.4.
        Assert.Equal(1.55, result.AverageReactionTime);
        Assert.Equal(0.4, result.FastestReactionTime);
        Assert.Equal(1.905, result.SlowestReactionTime);
        // The duration runs from the first timestamp to the last: 12 seconds.
        Assert.Equal(12, result.TotalDuration);
        // With no correct answers the average is 0.
        Assert.Equal(0, UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(new[] { Answer(session, false, 2, 0) }));
    }

    [Theory]
    [InlineData(false, 8)]
    [InlineData(true, 16)]
    public void EasyModeKeepsToTheGridHeadings(bool hard, int headings)
    {
        var seen = new HashSet<AircraftDirection>();
        // Easy mode must yield only even-numbered headings, eight in all, while hard mode reaches
        // all sixteen within 2000 draws.
        for (var i = 0; i < 2000; i++)
        {
            var direction = UAVGameHelper.GetRandomDirection(hard);
            if (!hard) Assert.Equal(0, (int)direction % 2);
            seen.Add(direction);
        }
        Assert.Equal(headings, seen.Count);
        // Four distinct targets appear across 400 draws.
        Assert.Equal(4, Enumerable.Range(0, 400).Select(_ => UAVGameHelper.GetRandomTarget()).Distinct().Count());
    }

    [Fact]
    public void SettingsAreSavedAndAFullRunLegChangesNothingOnDisk()
    {
        var settings = UAVSettings.Instance;
        settings.DifficultyIsHard = true;
        settings.TotalTestQuestions = 30;
        settings.IsRapidFireMode = true;

        // Reloading from disk shows that the setters wrote the file.
        settings.ReloadFromDisk();
        Assert.True(settings.DifficultyIsHard);
        Assert.Equal(30, settings.TotalTestQuestions);
        Assert.True(settings.IsRapidFireMode);

        // With SuppressSave on, the change stays in memory only, so the reload restores 30.
        settings.SuppressSave = true;
        settings.TotalTestQuestions = 5;
        settings.SuppressSave = false;
        settings.ReloadFromDisk();
        Assert.Equal(30, settings.TotalTestQuestions);

        // The result records the settings it was played with.
        Assert.True(UAVTestResult.CreateFromTargetData(new List<TargetData>()).WasHardMode);
    }
}

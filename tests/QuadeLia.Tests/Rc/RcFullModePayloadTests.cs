/*
 * Builds one full-mode run from five section results and checks how its pass rule, cloud map, map
 * decoding and persisted JSON behave. Only the fourth section, listening with 35 points, fails, so
 * the overall result depends on whether listening is included. The same run is built with and
 * without listening to compare the two.
 */
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Rc;

public class RcFullModePayloadTests
{
    /// <summary>
    /// Sections go in order throttle, joystick, combo, listening, emergency, as the decoded fields
    /// below show (joystick 65, combo bias 7, listening 35); the last list holds the breaks between
    /// blocks.
    /// </summary>
    private static RCFullModeData Run(bool includeListening) => RCFullModeData.Create(
        new RCFullModeSectionResult { Score = 80, TimeUsed = 90, Passed = true },
        new RCFullModeSectionResult { Score = 65, TimeUsed = 90, Passed = true },
        new RCFullModeSectionResult { Score = 40, TimeUsed = 120, Passed = true, TargetBiasMain = 7 },
        new RCFullModeSectionResult { Score = 35, TimeUsed = 180, Passed = false },
        new RCFullModeSectionResult
        {
            Score = 33, TimeUsed = 180, Passed = true,
            EmergencySessions = new List<RCFullModeEmergencySessionResult>
            {
                new() { EmergencyPresented = "Fire", ReactionTimeSeconds = 2.5, WasCorrect = true },
                new() { EmergencyPresented = "Engine", ReactionTimeSeconds = 4.0, WasCorrect = false, TimedOut = true },
            },
        },
        includeListening,
        new List<double> { 12.6, 20.2, 30.4, 41.0 });

    [Fact]
    public void CloudMapRoundTripsWithoutListeningBlock()
    {
        var data = Run(includeListening: false);
        Assert.True(data.OverallPassed); // the failed listening block does not count when excluded
        // The excluded listening section's 180 s is left out: 90 + 90 + 120 + 180 = 480.
        Assert.Equal(480, data.TotalTimeUsed);

        var map = RCFullModePayload.BuildCloudMap(data);
        Assert.False(map.ContainsKey("block4"));
        // With block4 absent, block5 takes the third break, 30.4, as 30; block2 takes 12.6 as 13,
        // so the seconds are rounded, and block1 has no break before it and gets 0.
        Assert.Equal(30, ((Dictionary<string, object>)map["block5"])["breakBeforeSeconds"]);
        Assert.Equal(13, ((Dictionary<string, object>)map["block2"])["breakBeforeSeconds"]);
        Assert.Equal(0, ((Dictionary<string, object>)map["block1"])["breakBeforeSeconds"]);

        Assert.True(RCFullModePayload.TryDecode(map, out var decoded));
        Assert.False(decoded.IncludeListeningBlock);
        Assert.Equal(65, decoded.JoystickSection.Score);
        Assert.Equal(7, decoded.ComboSection.TargetBiasMain);
        Assert.Null(decoded.ThrottleSection.TargetBiasMain);
        // Two sessions were recorded; the decoded section lists a third, Propeller, after them,
        // with TimedOut kept on the second.
        Assert.Equal(new[] { "Fire", "Engine", "Propeller" }, decoded.EmergencySection.EmergencySessions.Select(s => s.EmergencyPresented));
        Assert.True(decoded.EmergencySection.EmergencySessions[1].TimedOut);
        Assert.Equal(data.BreakDurationsSeconds, decoded.BreakDurationsSeconds);
        Assert.StartsWith("Emergencies: 1 of 2 correct", data.GetEmergencySummaryLine());
    }

    [Fact]
    public void ListeningRunFailsOnListeningBlockAndWritesBlock4()
    {
        var data = Run(includeListening: true);
        // With listening included, its failing score of 35 counts, so the run fails.
        Assert.False(data.OverallPassed);

        var map = RCFullModePayload.BuildCloudMap(data);
        Assert.True(map.ContainsKey("block4"));
        Assert.True(RCFullModePayload.TryDecode(map, out var decoded));
        Assert.True(decoded.IncludeListeningBlock);
        Assert.Equal(35, decoded.ListeningSection.Score);
    }

    [Fact]
    public void OlderSchemaMapsAreNotDecoded()
    {
        var map = RCFullModePayload.BuildCloudMap(Run(false));
        // Changing only schemaVersion to 1 is enough for both checks to reject the map, and
        // TryDecode then leaves its out value null.
        map["schemaVersion"] = 1;

        Assert.False(RCFullModePayload.IsVersion2ExamMap(map));
        Assert.False(RCFullModePayload.TryDecode(map, out var data));
        Assert.Null(data);
    }

    [Fact]
    public void PersistedJsonRoundTripsAndBadJsonIsRejected()
    {
        var data = Run(true);
        // The persisted JSON round trip keeps the time and both emergency sessions; malformed
        // input returns false instead of throwing.
        Assert.True(RCFullModeData.TryParsePersistedJson(data.BuildPersistedJson(), out var back));
        Assert.Equal(data.TotalTimeUsed, back.TotalTimeUsed);
        Assert.Equal(2, back.EmergencySection.EmergencySessions.Count);
        Assert.False(RCFullModeData.TryParsePersistedJson("{not json", out _));
    }
}

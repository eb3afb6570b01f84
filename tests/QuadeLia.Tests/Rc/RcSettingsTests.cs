using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Rc;

/// <summary>
/// The RC menu's settings, kept in a JSON file under the user's config folder; the test points that
/// folder at a temp folder it owns, and each new instance stands for a new start.
/// </summary>
public class RcSettingsTests
{
    private static RCSettings NewStart() => (RCSettings)Activator.CreateInstance(typeof(RCSettings), nonPublic: true)!;

    [Fact]
    public void StoredThresholdsSurviveAStartInFullSessionMode()
    {
        var configHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rc-settings-" + Guid.NewGuid())).FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        try
        {
            Directory.CreateDirectory(Path.Combine(configHome, "QuadeLia"));
            File.WriteAllText(Path.Combine(configHome, "QuadeLia", "rc_settings.json"),
                """{ "MenuSessionMode": "rcFull", "MinPassingScoreThrottle": 85, "EmergencyGreenThreshold": 3.5 }""");

            NewStart();

            var settings = NewStart();
            Assert.True(settings.IsFullTrainingMode);
            Assert.Equal(85, settings.MinPassingScoreThrottle);
            Assert.Equal(3.5, settings.EmergencyGreenThreshold);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(configHome, true);
        }
    }
}

using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Ti;

/// <summary>
/// The TI menu's settings. Off Windows they are kept in a JSON file under the user's config folder;
/// the test points that folder at a temp folder it owns, and each new instance stands for a new start.
/// </summary>
public class TISettingsTests
{
    private static TISettings NewStart() => (TISettings)Activator.CreateInstance(typeof(TISettings), nonPublic: true)!;

    [Fact]
    public void SettingTheQuestionCountFirstKeepsTheOtherStoredSettings()
    {
        var configHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ti-settings-" + Guid.NewGuid())).FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        try
        {
            NewStart().IsLearningModeEnabled = true;

            NewStart().TotalTestQuestions = 10;

            var settings = NewStart();
            Assert.True(settings.IsLearningModeEnabled);
            Assert.Equal(10, settings.TotalTestQuestions);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(configHome, true);
        }
    }
}

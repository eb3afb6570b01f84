/*
 * Checks that DLT settings written through one instance persist to a per-test folder under the
 * temp path and come back through a fresh instance, including values the setters change on the way
 * in. Dispose deletes that folder and everything in it.
 */
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using Xunit;

namespace QuadeLia.Tests.Dlt;

/// <summary>
/// The DLT menu's settings, saved to a file the test owns and read back by a new instance.
/// </summary>
public class DLTSettingsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "dlt-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void ChangedSettingsAreSavedAndLoaded()
    {
        var path = Path.Combine(folder, "dlt_settings.json");
        var settings = new DLTSettings(path);
        settings.TimeForGame = 5000;          // clamped to 600
        settings.VoiceRate = 0.3;             // snapped to 0.5
        settings.PreferredTGTEar = PreferredTGTEar.Right;
        settings.CycleTrainingMode();

        // A second instance on the same path starts from the file, not from the first instance's
        // memory, so the assertions below check what was written to disk.
        var loaded = new DLTSettings(path);
        Assert.Equal(600, loaded.TimeForGame);
        Assert.Equal(0.5, loaded.VoiceRate);
        Assert.Equal(PreferredTGTEar.Right, loaded.PreferredTGTEar);
        Assert.Equal(PreferredTGTEar.Right, loaded.GetRandomPreferredTGTEar());
        Assert.True(loaded.IsFullTrainingMode);

        // With SuppressSave set, the change to 60 stays in memory only, so a fresh load still
        // reads the 600 saved earlier.
        loaded.SuppressSave = true;
        loaded.TimeForGame = 60;
        Assert.Equal(600, new DLTSettings(path).TimeForGame);
    }
}

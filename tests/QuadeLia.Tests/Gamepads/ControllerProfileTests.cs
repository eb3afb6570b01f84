/*
 * Saves a profile through one ControllerManager, loads it through a second one onto a pad whose
 * guid is written differently, and checks the mappings, the modified flag and removal. A theory
 * applies the built-in default mappings for four named controllers and checks each one's left DLT
 * button and main pointer axis.
 */
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using Xunit;

namespace QuadeLia.Tests.Gamepads;

/// <summary>
/// Profiles: create, save, load on a folder the test owns, put back on a controller, and the
/// default mappings per controller.
/// </summary>
public class ControllerProfileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "gamepads-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The existence check covers tests that never write a file.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ProfileSavedByOneManagerIsLoadedOntoAReconnectedController()
    {
        var path = Path.Combine(folder, "controller_profiles.json");
        var first = new ControllerManager(path);
        var pad = ControllerMappingTests.Pad();
        first.Controllers.Add(pad);
        DefaultControllerMappings.ApplyMappings(pad);
        pad.Axes[1].IsInverted = false;
        var created = first.CreateProfile("Pad");
        await first.SaveProfilesAsync();

        var second = new ControllerManager(path);
        await second.LoadProfilesAsync();
        // The reconnected pad has a "gamepad_" prefix and an upper-case guid, and
        // GetMatchingProfiles must still return exactly the saved profile for it.
        var again = ControllerMappingTests.Pad(guid: "gamepad_030000004C050000E60C000000006800");
        second.Controllers.Add(again);
        var loaded = Assert.Single(second.GetMatchingProfiles(second.GetConnectedControllerGUIDs()));
        Assert.Equal(created.Id, loaded.Id);
        Assert.True(loaded.HasDLTMappings);

        second.LoadProfile(loaded);
        Assert.Equal(ControllerAction.MainPointerX, again.Axes[2].MappedAction);
        Assert.False(again.Axes[1].IsInverted);
        Assert.Equal(ControllerAction.DLTRightButton, again.Buttons[10].MappedAction);
        // Right after loading, the controllers match the active profile; clearing one mapping
        // marks the profile as modified, and syncing clears the flag again.
        Assert.False(second.HasProfileBeenModified());

        again.Buttons[10].MappedAction = ControllerAction.Unassigned;
        Assert.True(second.HasProfileBeenModified());
        second.SyncControllersToActiveProfile();
        Assert.False(second.HasProfileBeenModified());

        // The removal only reaches the file when it is saved, which the third manager then reads
        // back as empty.
        second.RemoveProfile(loaded);
        await second.SaveProfilesAsync();
        var third = new ControllerManager(path);
        await third.LoadProfilesAsync();
        Assert.Empty(third.Profiles);
    }

    [Theory]
    [InlineData(DefaultControllerMappings.PlayStationDualSenseString, "PlayStation Gamepad - Default", 9, ControllerAction.DLTLeftButton)]
    [InlineData(DefaultControllerMappings.XboxSeriesXControllerString, "Xbox Gamepad - Default", 9, ControllerAction.DLTLeftButton)]
    [InlineData(DefaultControllerMappings.LogitechX52ProString, "X52 - Default", 30, ControllerAction.DLTLeftAndClutchReset)]
    [InlineData(DefaultControllerMappings.LogitechX52String, "X52 - Default", 29, ControllerAction.DLTLeftAndClutchReset)]
    public void DefaultMappingsGiveTheDltLeftButtonAndMainPointerPerController(string name, string profile, int leftButton, ControllerAction leftAction)
    {
        // The device has 32 buttons so that indexes 29 and 30, used by the X52 cases, exist; it is
        // not marked as a game controller.
        var device = new ControllerInput("guid", name, 0,
            new(Enumerable.Range(0, 6).Select(i => new ControllerAxis($"Axis {i}", i))),
            new(Enumerable.Range(0, 32).Select(i => new ControllerButton($"Button {i}", i))),
            isGameController: false);

        DefaultControllerMappings.ApplyMappings(device);

        // Both X52 variants map to the same "X52 - Default" profile, yet the combined left action
        // sits on button 30 on the Pro and on button 29 on the other model.
        Assert.Equal(profile, DefaultControllerMappings.GetCompatibleProfile(name)!.Name);
        Assert.Equal(leftAction, device.Buttons[leftButton].MappedAction);
        Assert.Contains(device.Axes, a => a.MappedAction == ControllerAction.MainPointerX);
        // Wrapping the device in a profile lets the DLT and RC flags be computed from the mappings
        // that were just applied.
        var asProfile = new ControllerProfile("p", new() { device });
        Assert.True(asProfile.HasDLTMappings);
        Assert.True(asProfile.HasRCMappings);
    }
}

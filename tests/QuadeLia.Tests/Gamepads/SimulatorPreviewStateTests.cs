/*
 * Feeds SimulatorPreviewState from a ControllerManager whose pad has a pressed button, and from
 * two profiles loaded one after the other. The tests check the fuel gauge movement and that
 * mapping flags are recomputed on each profile load rather than kept.
 */
using System.Collections.ObjectModel;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using QuadeLia.Views.Tests.PBM.ControllerMapping;
using Xunit;

namespace QuadeLia.Tests.Gamepads;

/// <summary>
/// The mapping window's preview: gauges driven by the mapped controls, and the mapping flags shown
/// for a loaded profile.
/// </summary>
public class SimulatorPreviewStateTests
{
    [Fact]
    public void FuelIncreaseButtonMovesTheFuelGaugeValue()
    {
        var pad = ControllerMappingTests.Pad();
        // The manager gets a profile path in a random temp folder, so it never touches a real
        // profile file.
        var manager = new ControllerManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "profiles.json"));
        manager.Controllers.Add(pad);
        pad.Buttons[0].MappedAction = ControllerAction.FuelControlIncrease;
        pad.Buttons[0].Pressed = true;
        var state = new SimulatorPreviewState();

        state.UpdateFromController(manager);

        // Both expected values come from a single UpdateFromController call while the increase
        // button is held.
        Assert.Equal(0.05, state.FuelGaugeAngle, 3);
        Assert.Equal(51.59, state.FuelGaugeValue, 2);
    }

    [Fact]
    public void LoadingAProfileWithoutAMappingClearsTheFlagOfTheProfileBefore()
    {
        var mapped = ControllerMappingTests.Pad();
        mapped.Axes[0].MappedAction = ControllerAction.MainPointerX;
        var state = new SimulatorPreviewState();

        state.UpdateFromProfile(new ControllerProfile("Mapped", new ObservableCollection<ControllerInput> { mapped }));
        Assert.True(state.IsMainXAxisMapped);

        // The second profile's pad has no mappings at all, so the flag must be reset rather than
        // left from the first profile.
        state.UpdateFromProfile(new ControllerProfile("Empty", new ObservableCollection<ControllerInput> { ControllerMappingTests.Pad() }));
        Assert.False(state.IsMainXAxisMapped);
    }
}

/*
 * Drives controller mappings through ControllerManager and its MappingManager in the same order
 * the mapping window's row code uses, on simulated pads built in code. The tests check that
 * assigning an action frees it from every other control, including an axis holding the matching
 * pointer axis and a button holding it inside a combined action. A theory also checks axis
 * normalization for dead zone, inversion and trigger clamping.
 */
using System.Collections.ObjectModel;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using Xunit;

namespace QuadeLia.Tests.Gamepads;

/// <summary>
/// Mapping inputs to simulator actions as the mapping window's rows do it, with the conflict rules
/// of ControllerManager and ControllerMappingManager; no device, the controllers are made here.
/// </summary>
public class ControllerMappingTests
{
    /// <summary>
    /// Builds a simulated pad with six axes, of which axes 4 and 5 are triggers, and fifteen
    /// buttons. The method is internal so that the profile and preview tests can reuse it, and the
    /// guid and name can be overridden.
    /// </summary>
    internal static ControllerInput Pad(string guid = "030000004c050000e60c000000006800", string name = "DualSense Wireless Controller")
    {
        var axes = new ObservableCollection<ControllerAxis>();
        for (int i = 0; i < 6; i++) axes.Add(new ControllerAxis($"Axis {i}", i, isTrigger: i >= 4));
        var buttons = new ObservableCollection<ControllerButton>();
        for (int i = 0; i < 15; i++) buttons.Add(new ControllerButton($"Button {i}", i));
        return new ControllerInput(guid, name, 0, axes, buttons, isGameController: true) { IsSimulated = true };
    }

    private static ControllerManager Manager(ControllerInput pad)
    {
        // The profile file path points into a new random folder under the temp directory, so the
        // managers built by different tests never share a file.
        var manager = new ControllerManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "profiles.json"));
        manager.Controllers.Add(pad);
        return manager;
    }

    // ButtonRowControl.HandleActionSelection: free the action elsewhere, then assign.
    private static void SelectButtonAction(ControllerManager manager, ControllerButton button, ControllerAction action)
    {
        // Each individual part of a possibly combined action is cleared from every axis and
        // control that holds it before this button is reassigned, so no action ends up on two
        // controls.
        foreach (var part in action.GetIndividualActions())
        {
            manager.ClearConflictingAxisMappings(part);
            manager.ClearMappedAction(part);
        }
        manager.MappingManager.ClearAssignment(button);
        manager.MappingManager.AssignAction(action, button);
        button.MappedAction = action;
    }

    [Fact]
    public void MappingADirectionButtonClearsTheAxisThatHeldItsAxisAction()
    {
        var pad = Pad();
        var manager = Manager(pad);
        // The axis mapping is set both on the axis and in MappingManager, keeping the two records
        // the manager checks consistent.
        pad.Axes[0].MappedAction = ControllerAction.MainPointerX;
        manager.MappingManager.AssignAction(ControllerAction.MainPointerX, pad.Axes[0]);

        // The left pointer direction reports Axis 0 while that axis holds MainPointerX, so the
        // direction counts as already taken.
        Assert.Equal("Axis 0", manager.GetAxisMappingInfo(ControllerAction.MainPointerLeft));
        SelectButtonAction(manager, pad.Buttons[13], ControllerAction.MainPointerLeft);

        Assert.Equal(ControllerAction.Unassigned, pad.Axes[0].MappedAction);
        Assert.Equal(ControllerAction.MainPointerLeft, pad.Buttons[13].MappedAction);
        // With the left direction now on button 13, MainPointerX can no longer go to another axis.
        Assert.False(manager.MappingManager.CanAssignAction(ControllerAction.MainPointerX, pad.Axes[1]));
    }

    [Fact]
    public void AnActionHeldAloneOrInsideACombinedActionMovesToTheNewButton()
    {
        var pad = Pad();
        var manager = Manager(pad);
        SelectButtonAction(manager, pad.Buttons[9], ControllerAction.DLTLeftAndClutchReset);
        // ClutchResetButton is reported as held inside the combined action on button 9.
        Assert.Equal("DLT Left + Clutch Reset", manager.GetCombinedActionMappingInfo(ControllerAction.ClutchResetButton));

        SelectButtonAction(manager, pad.Buttons[0], ControllerAction.ClutchResetButton);
        // Assigning ClutchResetButton alone to button 0 clears the whole combined action from
        // button 9, not only its clutch part.
        Assert.Equal(ControllerAction.Unassigned, pad.Buttons[9].MappedAction);
        // IsActionMapped returns true when asked with button 1 and false when asked with button 0,
        // the button that now holds the action.
        Assert.True(manager.IsActionMapped(ControllerAction.ClutchResetButton, pad.Buttons[1]));
        Assert.False(manager.IsActionMapped(ControllerAction.ClutchResetButton, pad.Buttons[0]));

        SelectButtonAction(manager, pad.Buttons[1], ControllerAction.ClutchResetButton);
        Assert.Equal(ControllerAction.Unassigned, pad.Buttons[0].MappedAction);
        Assert.Equal(ControllerAction.ClutchResetButton, pad.Buttons[1].MappedAction);
    }

    [Theory]
    [InlineData(false, false, (short)16384, 0.5)]
    [InlineData(false, true, (short)16384, -0.5)]
    [InlineData(true, false, (short)3000, 0.0)]      // under the 10% trigger dead zone
    [InlineData(true, true, (short)32767, -1.0)]
    [InlineData(true, false, (short)-32768, 0.0)]    // triggers never read below zero
    public void AxisValueFollowsDeadZoneAndInversion(bool isTrigger, bool inverted, short raw, double expected)
    {
        // Worked case: 16384 / 32767 is about 0.50002, which matches 0.5 at two decimals, and
        // inversion flips it to -0.5. A trigger at full scale reads -1.0 when inverted, so
        // inversion also applies to triggers.
        var axis = new ControllerAxis("a", 0, raw, inverted, isTrigger: isTrigger);
        Assert.Equal(expected, axis.NormalizedValue, 2);
    }
}

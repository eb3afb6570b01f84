/*
 * Turns a Windows.Gaming.Input gamepad into two logical buttons, left and right, each read from a
 * primary and an alternate physical button. The caller must call Update repeatedly; each call
 * reads the pad and compares it with the stored flags, so the pressed and released callbacks fire
 * only on changes. The static GamepadAdded and GamepadRemoved handlers keep one current gamepad,
 * and a removal clears the flags and raises the disconnect callback. Dispose detaches those
 * handlers and stops vibration.
 */
using System;
using System.Collections.Generic;
using Windows.Gaming.Input;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services;

public class DLTControllerService : IDisposable
{
    private Gamepad? currentGamepad;
    private GamepadReading previousReading;
    /// <summary>
    /// Logical state from the last Update. It starts false, so a button already held on the first
    /// Update raises a press.
    /// </summary>
    private bool wasLeftPressed = false;
    private bool wasRightPressed = false;
    
    // Event handlers
    public Action? OnLeftButtonPressed { get; set; }
    public Action? OnLeftButtonReleased { get; set; }
    public Action? OnRightButtonPressed { get; set; }
    public Action? OnRightButtonReleased { get; set; }
    public Action? OnControllerDisconnected { get; set; }
    
    // Current state
    public bool IsControllerConnected => currentGamepad != null;
    
    // Button mappings - can be customized
    private GamepadButtons leftButtonMapping = GamepadButtons.A;
    /// <summary>
    /// Each check is (Buttons &amp; mapping) == mapping, so a mapping that combines several flags
    /// counts only when all of them are held.
    /// </summary>
    private GamepadButtons rightButtonMapping = GamepadButtons.B;
    private GamepadButtons altLeftButtonMapping = GamepadButtons.X;
    private GamepadButtons altRightButtonMapping = GamepadButtons.Y;

    /// <summary>
    /// The static events keep a reference to this instance until Dispose removes the handlers.
    /// </summary>
    public DLTControllerService()
    {
        // Subscribe to gamepad added/removed events
        Gamepad.GamepadAdded += OnGamepadAdded;
        Gamepad.GamepadRemoved += OnGamepadRemoved;
        
        // Check for already connected gamepads
        RefreshControllers();
    }

    public void RefreshControllers()
    {
        var gamepads = Gamepad.Gamepads;
        if (gamepads.Count > 0)
        {
            // This replaces any current pad but does not reset the edge flags.
            currentGamepad = gamepads[0]; // Use first available gamepad
        }
        else
        {
            currentGamepad = null;
        }
    }

    /// <summary>
    /// A second controller never replaces the active one.
    /// </summary>
    private void OnGamepadAdded(object? sender, Gamepad gamepad)
    {
        // Assign the first gamepad that connects
        if (currentGamepad == null)
        {
            currentGamepad = gamepad;
        }
    }

    private void OnGamepadRemoved(object? sender, Gamepad gamepad)
    {
        // Removing any pad other than the current one is ignored.
        if (currentGamepad == gamepad)
        {
            currentGamepad = null;
            // No release callback fires for a button held at disconnect; the disconnect callback
            // signals it instead.
            wasLeftPressed = false;
            wasRightPressed = false;
            OnControllerDisconnected?.Invoke();
            
            // Try to find another gamepad
            RefreshControllers();
        }
    }

    public void Update()
    {
        if (currentGamepad == null) return;

        try
        {
            var reading = currentGamepad.GetCurrentReading();
            
            // Check left button (A or X)
            bool leftPressed = (reading.Buttons & leftButtonMapping) == leftButtonMapping ||
                              (reading.Buttons & altLeftButtonMapping) == altLeftButtonMapping;
            
            // Example: A is held across three calls and then let go. The first call fires a press,
            // the next two fire nothing, and the call after the release fires a release.
            if (leftPressed && !wasLeftPressed)
            {
                OnLeftButtonPressed?.Invoke();
            }
            else if (!leftPressed && wasLeftPressed)
            {
                OnLeftButtonReleased?.Invoke();
            }
            
            // Check right button (B or Y)
            bool rightPressed = (reading.Buttons & rightButtonMapping) == rightButtonMapping ||
                               (reading.Buttons & altRightButtonMapping) == altRightButtonMapping;
            
            if (rightPressed && !wasRightPressed)
            {
                OnRightButtonPressed?.Invoke();
            }
            else if (!rightPressed && wasRightPressed)
            {
                OnRightButtonReleased?.Invoke();
            }
            
            // Stored after both checks so the next call compares against this reading.
            wasLeftPressed = leftPressed;
            wasRightPressed = rightPressed;
            previousReading = reading;
        }
        catch (Exception)
        {
            // Controller might be disconnected during read
            currentGamepad = null;
            // Any read error drops the pad and picks the first listed one again, which may be the
            // same pad. The edge flags are kept.
            RefreshControllers();
        }
    }

    // Allow customization of button mappings
    public void SetButtonMappings(GamepadButtons leftButton, GamepadButtons rightButton, 
                                  GamepadButtons altLeftButton = GamepadButtons.None, 
                                  GamepadButtons altRightButton = GamepadButtons.None)
    {
        leftButtonMapping = leftButton;
        rightButtonMapping = rightButton;
        // None leaves the existing alternate in place, so this method cannot clear an alternate.
        if (altLeftButton != GamepadButtons.None)
            altLeftButtonMapping = altLeftButton;
        if (altRightButton != GamepadButtons.None)
            altRightButtonMapping = altRightButton;
    }

    // Get connected controller names
    public List<string> GetConnectedControllers()
    {
        var controllers = new List<string>();
        var gamepads = Gamepad.Gamepads;
        
        // Names are only positions in the list and do not show which pad is current.
        for (int i = 0; i < gamepads.Count; i++)
        {
            // Gamepad doesn't expose names directly, but we can create generic names
            controllers.Add($"Gamepad {i + 1}");
        }
        
        return controllers;
    }

    // Check if a specific button is pressed (for testing)
    public bool IsButtonPressed(GamepadButtons button)
    {
        if (currentGamepad == null) return false;
        // Reads the pad directly and leaves the edge state untouched.
        var reading = currentGamepad.GetCurrentReading();
        return (reading.Buttons & button) == button;
    }

    // Vibration support (if needed)
    public bool SupportsVibration()
    {
        // The nullable value is null only when no gamepad is selected.
        return currentGamepad?.Vibration is not null;
    }

    public void SetVibration(double leftMotor, double rightMotor, TimeSpan duration)
    {
        if (currentGamepad == null || !SupportsVibration()) return;
        
        // The trigger motors are always set to zero.
        var vibration = new GamepadVibration
        {
            LeftMotor = leftMotor, // 0.0 to 1.0
            RightMotor = rightMotor, // 0.0 to 1.0
            LeftTrigger = 0,
            RightTrigger = 0
        };
        
        currentGamepad.Vibration = vibration;
        
        // Stop vibration after duration
        if (duration > TimeSpan.Zero)
        {
            // After the delay, the whole-zero vibration goes to whichever pad is current at that
            // time. A zero duration leaves the motors running until another call changes them.
            System.Threading.Tasks.Task.Delay(duration).ContinueWith(_ =>
            {
                if (currentGamepad != null)
                {
                    currentGamepad.Vibration = new GamepadVibration();
                }
            });
        }
    }

    public void Dispose()
    {
        Gamepad.GamepadAdded -= OnGamepadAdded;
        Gamepad.GamepadRemoved -= OnGamepadRemoved;
        
        // Stop any vibration
        if (currentGamepad != null)
        {
            // A default GamepadVibration has every motor at zero.
            currentGamepad.Vibration = new GamepadVibration();
        }
    }
}

/*
 * Polls the shared ControllerManager on a dispatcher timer about sixty times a second while RC
 * input is active. Each tick turns mapped axes and buttons into pointer events, DLT events and
 * calls on an optional RCInputHandler. InitializeAsync must succeed before StartRCInput has any
 * effect, and StopRCInput or Dispose halts polling. Button handling keeps a per-button pressed
 * map, so some actions fire once per press while others repeat on every tick the button is held.
 * Read-only properties scan the current mappings to report which RC features are configured, and
 * connection changes on the manager are re-raised as connect and disconnect events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using Microsoft.UI.Dispatching;
using Windows.Foundation;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services;

public class RCControllerIntegration : IDisposable
{
    /// <summary>
    /// Scales a normalized axis value into main pointer movement per tick, so a full deflection of
    /// 1.0 moves 6 units. Directional buttons move 0.6 of this, which is 3.6 units per tick.
    /// </summary>
    private const double POINTER_SPEED = 6d;
    /// <summary>
    /// Fraction of full scale treated as rest. It is applied to the raw normalized value in
    /// GetNormalizedAxisValue and again to the scaled value in ProcessControllerAxes.
    /// </summary>
    private const float DEADZONE = 0.1f;
    /// <summary>
    /// Divisor that turns raw axis readings into about -1..1. For example, 32767 gives 1.0 and
    /// 16384 gives about 0.5, before sensitivity is applied.
    /// </summary>
    private const float MAX_AXIS_VALUE = 32767f;

    private readonly ControllerManager _controllerManager;
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly DispatcherQueueTimer _inputTimer;
    /// <summary>
    /// Keyed by UpdateButtonEdgeState's joystick/button key, with the last pressed state seen for
    /// that button. It is written on every tick, including for released buttons, so a release
    /// re-arms the next press.
    /// </summary>
    private readonly Dictionary<long, bool> _previousButtonPressedStates = new();
    private bool _isInitialized;
    private bool _isRCActive;
    /// <summary>
    /// Optional. Every call through it uses a null check, so fuel, power and clutch actions are
    /// silently dropped until SetInputHandler supplies a handler.
    /// </summary>
    private RCInputHandler? _inputHandler;

    public event EventHandler<Point>? MainPointerAxisChanged;
    public event EventHandler<string>? MainPointerButtonPressed;
    public event EventHandler<float>? AzimuthPointerAxisChanged;
    public event EventHandler<string>? AzimuthPointerButtonPressed;
    public event EventHandler? ControllerConnected;
    public event EventHandler? ControllerDisconnected;
    public event EventHandler? DLTLeftPressed;
    public event EventHandler? DLTRightPressed;

    public bool IsControllerConnected => _controllerManager?.IsControllerConnected ?? false;

    /// <summary>
    /// Recomputed on every read by scanning all connected controllers; the same applies to the two
    /// properties below.
    /// </summary>
    public bool HasRCPointerMappings => CheckRCPointerMappings();

    public bool HasRCEmergencyMappings => CheckRCEmergencyMappings();

    public bool HasDLTMappings => CheckDLTMappings();

    public string ActiveProfileName => _controllerManager?.ActiveProfile?.Name ?? "None";

    public RCControllerIntegration()
    {
        _controllerManager = ControllerManager.Instance;
        // Binds the timer to the constructing thread's queue, so ticks and every event raised from
        // them run on that thread. The object must therefore be created on a thread that has a
        // DispatcherQueue.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        _inputTimer = _dispatcherQueue.CreateTimer();
        // About 60 ticks per second. Pointer movement is emitted per tick, so changing this
        // interval changes the effective pointer speed.
        _inputTimer.Interval = TimeSpan.FromMilliseconds(16.67);
        _inputTimer.Tick += ProcessControllerInput;
        // Dispose removes this handler. Until then the shared manager instance holds a reference
        // to this object.
        _controllerManager.PropertyChanged += OnControllerManagerPropertyChanged;
    }

    public ControllerManager GetControllerManager() => _controllerManager;

    public async Task<bool> InitializeAsync()
    {
        // Repeat calls after a success return true without initializing the manager again.
        if (_isInitialized) return true;

        try
        {
            var initialized = await _controllerManager.InitializeAsync();
            if (initialized)
            {
                _isInitialized = true;
                // Raised here so listeners learn of a controller that was already connected at
                // initialization, not only of later changes.
                if (_controllerManager.IsControllerConnected)
                {
                    ControllerConnected?.Invoke(this, EventArgs.Empty);
                }
            }
            return initialized;
        }
        catch (Exception)
        {
            // Failures are reported as false and leave _isInitialized unset, so a later call tries
            // again.
            return false;
        }
    }

    public void StartRCInput()
    {
        if (!_isInitialized) return;

        _isRCActive = true;
        // Forgets earlier pressed states, so a button already held when input starts counts as a
        // fresh press on the first tick.
        _previousButtonPressedStates.Clear();
        _inputTimer.Start();
    }

    public void StopRCInput()
    {
        // The pressed map is kept here and only cleared on the next StartRCInput.
        _isRCActive = false;
        _inputTimer.Stop();
    }

    public void SetInputHandler(RCInputHandler inputHandler)
    {
        _inputHandler = inputHandler;
    }

    private void ProcessControllerInput(DispatcherQueueTimer sender, object args)
    {
        // Checked on every tick, because the timer keeps running after a disconnect until
        // StopRCInput is called.
        if (!_isRCActive || !_controllerManager.IsControllerConnected) return;

        // An exception anywhere in the tick is swallowed. The timer keeps running and the next
        // tick starts from a fresh refresh.
        try
        {
            // Refreshes first so the Axes and Buttons read below reflect this tick.
            _controllerManager.RefreshConnectedControllerInputState();
            foreach (var controller in _controllerManager.Controllers)
            {
                // Axes are handled before buttons, so within a controller the axis-driven pointer
                // event comes before any button-driven ones.
                ProcessControllerAxes(controller);
                ProcessControllerButtons(controller);
            }
        }
        catch (Exception)
        {
        }
    }

    private void ProcessControllerAxes(ControllerInput controller)
    {
        // Axis contributions are collected for one controller and sent as a single event. If two
        // axes map to the same direction, the later one in Axes replaces the earlier.
        var mainMovement = new Point(0, 0);
        float azimuthMovement = 0f;

        foreach (var axis in controller.Axes)
        {
            var value = GetNormalizedAxisValue(axis);
            // Emergency axes are forwarded even at rest, with value 0, so the handler sees the
            // lever return to zero. Pointer axes inside the deadzone are skipped instead.
            var isEmergencyAxis =
                axis.MappedAction == ControllerAction.FuelControl ||
                axis.MappedAction == ControllerAction.PowerControl;

            // This test applies to the value after sensitivity and inversion. For example, a
            // normalized 0.15 with sensitivity 0.5 becomes 0.075, so a pointer axis is ignored.
            if (Math.Abs(value) < DEADZONE)
            {
                if (!isEmergencyAxis) continue;
                value = 0f;
            }

            switch (axis.MappedAction)
            {
                case ControllerAction.MainPointerX:
                    mainMovement = new Point(value * POINTER_SPEED, mainMovement.Y);
                    break;
                case ControllerAction.MainPointerY:
                    // Negated, so a positive axis value gives negative Y. A value of 0.5 yields Y
                    // = -3.
                    mainMovement = new Point(mainMovement.X, -value * POINTER_SPEED);
                    break;
                case ControllerAction.VerticalPointer:
                    // Negated but not scaled by POINTER_SPEED, so azimuth stays in the -1..1 range
                    // times sensitivity.
                    azimuthMovement = -value;
                    break;
                case ControllerAction.FuelControl:
                    _inputHandler?.HandleControllerFuelAxis(value);
                    break;
                case ControllerAction.PowerControl:
                    _inputHandler?.HandleControllerPowerAxis(value);
                    break;
            }
        }

        // The event is sent only when one component exceeds 0.01, which drops the tiny values left
        // after sensitivity scaling.
        if (Math.Abs(mainMovement.X) > 0.01 || Math.Abs(mainMovement.Y) > 0.01)
        {
            MainPointerAxisChanged?.Invoke(this, mainMovement);
        }

        if (Math.Abs(azimuthMovement) > 0.01)
        {
            AzimuthPointerAxisChanged?.Invoke(this, azimuthMovement);
        }
    }

    private void ProcessControllerButtons(ControllerInput controller)
    {
        foreach (var button in controller.Buttons)
        {
            // Released buttons are skipped. Pointer and fuel/power cases below run on every tick
            // while held, about 60 times a second, whereas clutch, DLT and combined actions run
            // only on the press edge.
            if (!UpdateButtonEdgeState(controller, button, out var risingEdge)) continue;

            switch (button.MappedAction)
            {
                case ControllerAction.MainPointerLeft:
                    MainPointerButtonPressed?.Invoke(this, "Left");
                    // Emits a fixed 3.6-unit step to the left on each held tick, in addition to
                    // the named button event.
                    MainPointerAxisChanged?.Invoke(this, new Point(-POINTER_SPEED * 0.6f, 0));
                    break;
                case ControllerAction.MainPointerRight:
                    MainPointerButtonPressed?.Invoke(this, "Right");
                    MainPointerAxisChanged?.Invoke(this, new Point(POINTER_SPEED * 0.6f, 0));
                    break;
                case ControllerAction.MainPointerUp:
                    MainPointerButtonPressed?.Invoke(this, "Up");
                    MainPointerAxisChanged?.Invoke(this, new Point(0, -POINTER_SPEED * 0.6f));
                    break;
                case ControllerAction.MainPointerDown:
                    MainPointerButtonPressed?.Invoke(this, "Down");
                    MainPointerAxisChanged?.Invoke(this, new Point(0, POINTER_SPEED * 0.6f));
                    break;
                case ControllerAction.VerticalPointerUp:
                    AzimuthPointerButtonPressed?.Invoke(this, "Up");
                    // Up sends -0.6 and Down sends +0.6, matching the sign convention of the
                    // negated vertical axis.
                    AzimuthPointerAxisChanged?.Invoke(this, -0.6f);
                    break;
                case ControllerAction.VerticalPointerDown:
                    AzimuthPointerButtonPressed?.Invoke(this, "Down");
                    AzimuthPointerAxisChanged?.Invoke(this, 0.6f);
                    break;
                case ControllerAction.FuelControlIncrease:
                    // The argument selects direction: true increases and false decreases. The same
                    // applies to the power button cases.
                    _inputHandler?.HandleControllerFuelButton(true);
                    break;
                case ControllerAction.FuelControlDecrease:
                    _inputHandler?.HandleControllerFuelButton(false);
                    break;
                case ControllerAction.PowerControlIncrease:
                    _inputHandler?.HandleControllerPowerButton(true);
                    break;
                case ControllerAction.PowerControlDecrease:
                    _inputHandler?.HandleControllerPowerButton(false);
                    break;
                case ControllerAction.ClutchResetButton:
                    if (risingEdge)
                    {
                        _inputHandler?.HandleControllerClutchReset();
                    }
                    break;
                case ControllerAction.DLTLeftButton:
                    if (risingEdge)
                    {
                        DLTLeftPressed?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case ControllerAction.DLTRightButton:
                    if (risingEdge)
                    {
                        DLTRightPressed?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                default:
                    // Combined actions are expanded only on the press edge, so holding such a
                    // button does not repeat its parts.
                    if (risingEdge && ControllerActionExtensions.IsCombinedAction(button.MappedAction))
                    {
                        ProcessCombinedButtonAction(button.MappedAction);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns whether the button is pressed now and sets risingEdge only on the first pressed
    /// tick. The key packs the joystick id above 16 bits with the button index, e.g. joystick 2,
    /// button 5 gives 131077, so keys stay distinct while indices fit in 16 bits.
    /// </summary>
    private bool UpdateButtonEdgeState(ControllerInput controller, ControllerButton button, out bool risingEdge)
    {
        long key = ((long)controller.JoystickId << 16) | (uint)button.Index;
        var wasPressed = _previousButtonPressedStates.TryGetValue(key, out var previous) && previous;
        _previousButtonPressedStates[key] = button.Pressed;
        risingEdge = button.Pressed && !wasPressed;
        return button.Pressed;
    }

    /// <summary>
    /// Runs each individual part of a combined action. Its caller has already required the press
    /// edge.
    /// </summary>
    private void ProcessCombinedButtonAction(ControllerAction combinedAction)
    {
        foreach (var action in ControllerActionExtensions.GetIndividualActions(combinedAction))
        {
            switch (action)
            {
                case ControllerAction.MainPointerLeft:
                case ControllerAction.MainPointerRight:
                case ControllerAction.MainPointerUp:
                case ControllerAction.MainPointerDown:
                case ControllerAction.VerticalPointerUp:
                case ControllerAction.VerticalPointerDown:
                    // Replays a directional part through ProcessControllerButtons with a one-off
                    // pressed button, so it raises the same events as a real directional button.
                    // Because directional cases ignore the edge flag, it fires once per combined
                    // press.
                    var syntheticButton = new ControllerButton { MappedAction = action, Pressed = true };
                    ProcessControllerButtons(new ControllerInput
                    {
                        Buttons = new ObservableCollection<ControllerButton> { syntheticButton }
                    });
                    break;
                case ControllerAction.ClutchResetButton:
                    // Called without an edge check, since the combined button's press edge was
                    // already required by the caller.
                    _inputHandler?.HandleControllerClutchReset();
                    break;
                case ControllerAction.DLTLeftButton:
                    DLTLeftPressed?.Invoke(this, EventArgs.Empty);
                    break;
                case ControllerAction.DLTRightButton:
                    DLTRightPressed?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }

    /// <summary>
    /// Divides, zeroes values under DEADZONE, then applies sensitivity and inversion. For example,
    /// raw 16384 gives 0.5, and with sensitivity 2 and inversion gives -1.0; raw 3000 gives about
    /// 0.09, which becomes 0.
    /// </summary>
    private float GetNormalizedAxisValue(ControllerAxis axis)
    {
        var normalized = axis.Value / MAX_AXIS_VALUE;
        var value = Math.Abs(normalized) < DEADZONE ? 0f : normalized;
        return value * (float)axis.Sensitivity * (axis.IsInverted ? -1f : 1f);
    }

    /// <summary>
    /// True when any connected controller maps either the main or the vertical pointer by axis,
    /// directional button, or a part of a combined button. Either one is enough.
    /// </summary>
    private bool CheckRCPointerMappings()
    {
        if (!_controllerManager.IsControllerConnected) return false;

        var hasMainPointer = false;
        var hasVerticalPointer = false;

        foreach (var controller in _controllerManager.Controllers)
        {
            foreach (var axis in controller.Axes)
            {
                if (axis.MappedAction == ControllerAction.MainPointerX ||
                    axis.MappedAction == ControllerAction.MainPointerY)
                {
                    hasMainPointer = true;
                }

                if (axis.MappedAction == ControllerAction.VerticalPointer)
                {
                    hasVerticalPointer = true;
                }
            }

            foreach (var button in controller.Buttons)
            {
                var action = button.MappedAction;

                if (action == ControllerAction.MainPointerLeft ||
                    action == ControllerAction.MainPointerRight ||
                    action == ControllerAction.MainPointerUp ||
                    action == ControllerAction.MainPointerDown)
                {
                    hasMainPointer = true;
                }

                if (action == ControllerAction.VerticalPointerUp ||
                    action == ControllerAction.VerticalPointerDown)
                {
                    hasVerticalPointer = true;
                }

                if (ControllerActionExtensions.IsCombinedAction(action))
                {
                    var individualActions = ControllerActionExtensions.GetIndividualActions(action);

                    if (individualActions.Any(a =>
                            a == ControllerAction.MainPointerLeft ||
                            a == ControllerAction.MainPointerRight ||
                            a == ControllerAction.MainPointerUp ||
                            a == ControllerAction.MainPointerDown))
                    {
                        hasMainPointer = true;
                    }

                    if (individualActions.Any(a =>
                            a == ControllerAction.VerticalPointerUp ||
                            a == ControllerAction.VerticalPointerDown))
                    {
                        hasVerticalPointer = true;
                    }
                }
            }
        }

        return hasMainPointer || hasVerticalPointer;
    }

    /// <summary>
    /// Returns on the first match. The two DLT-with-clutch combinations are matched by name rather
    /// than by expanding them.
    /// </summary>
    private bool CheckRCEmergencyMappings()
    {
        if (!_controllerManager.IsControllerConnected) return false;

        foreach (var controller in _controllerManager.Controllers)
        {
            foreach (var axis in controller.Axes)
            {
                if (axis.MappedAction == ControllerAction.FuelControl ||
                    axis.MappedAction == ControllerAction.PowerControl)
                {
                    return true;
                }
            }

            foreach (var button in controller.Buttons)
            {
                var action = button.MappedAction;

                if (action == ControllerAction.FuelControlIncrease ||
                    action == ControllerAction.FuelControlDecrease ||
                    action == ControllerAction.PowerControlIncrease ||
                    action == ControllerAction.PowerControlDecrease ||
                    action == ControllerAction.ClutchResetButton)
                {
                    return true;
                }

                if (action == ControllerAction.DLTLeftAndClutchReset ||
                    action == ControllerAction.DLTRightAndClutchReset)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Requires both a left and a right mapping, which may sit on different buttons or controllers.
    /// Direct, named-combined and expanded-combined mappings all count.
    /// </summary>
    private bool CheckDLTMappings()
    {
        if (!_controllerManager.IsControllerConnected) return false;

        var hasLeft = false;
        var hasRight = false;

        foreach (var controller in _controllerManager.Controllers)
        {
            foreach (var button in controller.Buttons)
            {
                var action = button.MappedAction;

                if (action == ControllerAction.DLTLeftButton ||
                    action == ControllerAction.DLTLeftAndClutchReset)
                {
                    hasLeft = true;
                }

                if (action == ControllerAction.DLTRightButton ||
                    action == ControllerAction.DLTRightAndClutchReset)
                {
                    hasRight = true;
                }

                if (ControllerActionExtensions.IsCombinedAction(action))
                {
                    var individualActions = ControllerActionExtensions.GetIndividualActions(action);

                    if (individualActions.Any(a => a == ControllerAction.DLTLeftButton))
                    {
                        hasLeft = true;
                    }

                    if (individualActions.Any(a => a == ControllerAction.DLTRightButton))
                    {
                        hasRight = true;
                    }
                }
            }
        }

        return hasLeft && hasRight;
    }

    public void LoadDefaultRCProfile()
    {
        // Picks the first profile in Profiles order that maps any listed RC action. The active
        // profile is left unchanged when none qualifies.
        var profile = _controllerManager.Profiles.FirstOrDefault(p => HasRCMappingsInProfile(p));
        if (profile != null)
        {
            _controllerManager.ActiveProfile = profile;
        }
    }

    /// <summary>
    /// Checks stored profile settings rather than connected controllers, so it works without a
    /// controller attached.
    /// </summary>
    private bool HasRCMappingsInProfile(ControllerProfile profile)
    {
        foreach (var controller in profile.ControllerSettings)
        {
            var hasAxisMapping = controller.Axes.Any(a =>
                a.MappedAction == ControllerAction.MainPointerX ||
                a.MappedAction == ControllerAction.MainPointerY ||
                a.MappedAction == ControllerAction.VerticalPointer ||
                a.MappedAction == ControllerAction.FuelControl ||
                a.MappedAction == ControllerAction.PowerControl);

            if (hasAxisMapping || controller.Buttons.Any(b =>
                    b.MappedAction == ControllerAction.MainPointerLeft ||
                    b.MappedAction == ControllerAction.MainPointerRight ||
                    b.MappedAction == ControllerAction.MainPointerUp ||
                    b.MappedAction == ControllerAction.MainPointerDown ||
                    b.MappedAction == ControllerAction.VerticalPointerUp ||
                    b.MappedAction == ControllerAction.VerticalPointerDown ||
                    b.MappedAction == ControllerAction.FuelControlIncrease ||
                    b.MappedAction == ControllerAction.FuelControlDecrease ||
                    b.MappedAction == ControllerAction.PowerControlIncrease ||
                    b.MappedAction == ControllerAction.PowerControlDecrease ||
                    b.MappedAction == ControllerAction.ClutchResetButton ||
                    b.MappedAction == ControllerAction.DLTLeftAndClutchReset ||
                    b.MappedAction == ControllerAction.DLTRightAndClutchReset))
            {
                return true;
            }
        }

        return false;
    }

    public string GetControllerStatus()
    {
        // Checks are ordered, so an uninitialized instance reports that state even while a
        // controller is connected.
        if (!_isInitialized) return "Not initialized";
        if (!_controllerManager.IsControllerConnected) return "No controller connected";

        // The name comes from the first controller, but the mapping checks below cover all
        // connected controllers, e.g. "Pad - Pointer Ready".
        var controller = _controllerManager.Controllers.FirstOrDefault();
        if (controller == null) return "Unknown";

        var hasPointer = HasRCPointerMappings;
        var hasEmergency = HasRCEmergencyMappings;

        var status = "Not Configured";
        if (hasPointer && hasEmergency)
        {
            status = "Full RC Ready";
        }
        else if (hasPointer)
        {
            status = "Pointer Ready";
        }
        else if (hasEmergency)
        {
            status = "Emergency Ready";
        }

        return controller.Name + " - " + status;
    }

    private void OnControllerManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only connection changes are forwarded. The event reflects the manager's state when it is
        // read, not a value carried in the arguments.
        if (e.PropertyName != "IsControllerConnected") return;

        if (_controllerManager.IsControllerConnected)
        {
            ControllerConnected?.Invoke(this, EventArgs.Empty);
            return;
        }

        ControllerDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Stops polling first so no tick runs while handlers are being removed.
        StopRCInput();

        if (_controllerManager != null)
        {
            _controllerManager.PropertyChanged -= OnControllerManagerPropertyChanged;
        }

        if (_inputTimer != null)
        {
            _inputTimer.Stop();
            _inputTimer.Tick -= ProcessControllerInput;
        }

        // Clears all subscribers and the handler so this object no longer keeps them reachable.
        MainPointerAxisChanged = null;
        MainPointerButtonPressed = null;
        AzimuthPointerAxisChanged = null;
        AzimuthPointerButtonPressed = null;
        ControllerConnected = null;
        ControllerDisconnected = null;
        DLTLeftPressed = null;
        DLTRightPressed = null;
        _inputHandler = null;
    }
}

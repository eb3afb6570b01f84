/*
 * Describes one controller device: its identifiers, its axis and button collections, and the
 * native SDL gamepad and joystick handles that exist only at runtime. Input queries such as
 * GetAxisValue and IsButtonPressed read the child collections by position and leave scaling to
 * each ControllerAxis. CloseHandles releases the SDL handles and resets them to zero, and the
 * finalizer also calls it. JsonIgnore keeps the handles, simulation flag, Bluetooth data and
 * derived values out of serialized data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace QuadeLia.Controllers.Models;


public class ControllerInput : INotifyPropertyChanged, IEquatable<ControllerInput>
{
    // Backing fields
    private Guid _id;
    private string _guid;
    private string _name;
    private int _index;
    private int _joystickId;
    private bool _isGameController;
    private int? _vendorId;
    private int? _productId;
    private bool _isSimulated;

    private ObservableCollection<ControllerAxis> _axes;
    private ObservableCollection<ControllerButton> _buttons;

    public Guid Id
    {
        get => _id;
        set { if (_id != value) { _id = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The default constructor leaves this null. ControllerProfile reads it to match profiles
    /// against connected devices.
    /// </summary>
    public string GUID
    {
        get => _guid;
        set { if (_guid != value) { _guid = value; OnPropertyChanged(); } }
    }

    public string Name
    {
        get => _name;
        set
        {
            // A null name is stored as "Unknown Controller". Every constructor does the same, so
            // Name never reads back as null.
            var normalized = value ?? "Unknown Controller";
            if (_name != normalized) { _name = normalized; OnPropertyChanged(); }
        }
    }

    public int Index
    {
        get => _index;
        set { if (_index != value) { _index = value; OnPropertyChanged(); } }
    }

    public int JoystickId
    {
        get => _joystickId;
        set { if (_joystickId != value) { _joystickId = value; OnPropertyChanged(); } }
    }

    public bool IsGameController
    {
        get => _isGameController;
        set { if (_isGameController != value) { _isGameController = value; OnPropertyChanged(); } }
    }

    public int? VendorId
    {
        get => _vendorId;
        set { if (_vendorId != value) { _vendorId = value; OnPropertyChanged(); } }
    }

    public int? ProductId
    {
        get => _productId;
        set { if (_productId != value) { _productId = value; OnPropertyChanged(); } }
    }

    public ObservableCollection<ControllerAxis> Axes
    {
        get => _axes;
        // Replacing the whole collection raises Axes. Adding or removing items only raises the
        // collection's own CollectionChanged.
        set { if (_axes != value) { _axes = value; OnPropertyChanged(); } }
    }

    public ObservableCollection<ControllerButton> Buttons
    {
        get => _buttons;
        set { if (_buttons != value) { _buttons = value; OnPropertyChanged(); } }
    }

    // SDL runtime handles (not serialized)
    [JsonIgnore]
    public nint SDLGamepadHandle { get; set; }

    [JsonIgnore]
    public nint SDLJoystickHandle { get; set; }

    [JsonIgnore]
    public bool IsSimulated
    {
        get => _isSimulated;
        set { if (_isSimulated != value) { _isSimulated = value; OnPropertyChanged(); } }
    }

    // Computed property - device is connected if it has SDL handles or is simulated
    [JsonIgnore]
    public bool IsConnected => SDLGamepadHandle != nint.Zero || SDLJoystickHandle != nint.Zero || _isSimulated;

    // Bluetooth controller info (not serialized)
    private BluetoothControllerInfo? _bluetoothInfo;

    [JsonIgnore]
    public BluetoothControllerInfo BluetoothInfo
    {
        get
        {
            // Created lazily on first read, so the getter never returns null, even after null has
            // been assigned.
            _bluetoothInfo ??= new BluetoothControllerInfo();
            return _bluetoothInfo;
        }
        // Also raises the two properties derived from it, since they read through this getter.
        set { if (_bluetoothInfo != value) { _bluetoothInfo = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBluetoothController)); OnPropertyChanged(nameof(ConnectionTypeDisplay)); } }
    }

    [JsonIgnore]
    public bool IsBluetoothController => BluetoothInfo?.IsBluetoothConnection ?? false;

    [JsonIgnore]
    public string ConnectionTypeDisplay => BluetoothInfo?.ConnectionTypeDisplay ?? "Unknown";

    /// <summary>
    /// Device-level deadzones, stored without clamping. ControllerAxis.NormalizedValue uses each
    /// axis's own TriggerDeadzone, not this value.
    /// </summary>
    private double _triggerDeadzone = 0.1;
    private double _stickDeadzone = 0.08;

    // Constructor
    public ControllerInput()
    {
        _id = Guid.NewGuid();
        _name = "Unknown Controller";
        _axes = new ObservableCollection<ControllerAxis>();
        _buttons = new ObservableCollection<ControllerButton>();
    }

    public ControllerInput(string guid, string name, int index, ObservableCollection<ControllerAxis> axes, 
                          ObservableCollection<ControllerButton> buttons, bool isGameController,
                          int? vendorId = null, int? productId = null)
    {
        _id = Guid.NewGuid();
        _guid = guid;
        _name = name ?? "Unknown Controller";
        _index = index;
        // Null collections are replaced with empty ones, so the query methods can count and index
        // without null checks.
        _axes = axes ?? new ObservableCollection<ControllerAxis>();
        _buttons = buttons ?? new ObservableCollection<ControllerButton>();
        _isGameController = isGameController;
        _vendorId = vendorId;
        _productId = productId;

        SDLGamepadHandle = nint.Zero;
        SDLJoystickHandle = nint.Zero;
    }

    public ControllerInput Copy()
    {
        var axesCopy = new ObservableCollection<ControllerAxis>();
        foreach (var axis in Axes)
            axesCopy.Add(axis.Copy());

        var buttonsCopy = new ObservableCollection<ControllerButton>();
        foreach (var button in Buttons)
            buttonsCopy.Add(button.Copy());

        // Every axis and button is deep-copied. The copy gets a new Id from the constructor, zero
        // handles, IsSimulated false, no JoystickId and the default deadzones 0.1 and 0.08.
        // Because Id takes part in Equals, a copy never equals its source.
        return new ControllerInput(GUID, Name, Index, axesCopy, buttonsCopy,
                                  IsGameController, VendorId, ProductId);
    }

    // Helper method to close SDL handles
    public void CloseHandles()
    {
        // Each handle is zeroed right after closing, so a second call, including the one from the
        // finalizer, skips the native call.
        if (SDLGamepadHandle != nint.Zero)
        {
            SDL3.SDL3Native.SDL_CloseGamepad(SDLGamepadHandle);
            SDLGamepadHandle = nint.Zero;
        }

        if (SDLJoystickHandle != nint.Zero)
        {
            SDL3.SDL3Native.SDL_CloseJoystick(SDLJoystickHandle);
            SDLJoystickHandle = nint.Zero;
        }
    }

    // Get active buttons (pressed state)
    public List<int> GetActiveButtons()
    {
        // Returns positions in Buttons, not each button's Index property. For example, pressed
        // buttons at positions 0 and 3 give [0, 3], whatever their Index values.
        var activeButtons = new List<int>();
        for (int i = 0; i < Buttons.Count; i++)
        {
            if (Buttons[i].Pressed)
                activeButtons.Add(i);
        }
        return activeButtons;
    }

    // Check if a specific button is pressed
    public bool IsButtonPressed(int buttonIndex)
    {
        if (buttonIndex < 0 || buttonIndex >= Buttons.Count)
            return false;
        return Buttons[buttonIndex].Pressed;
    }

    // Get normalized axis value (-1 to 1)
    public double GetAxisValue(int axisIndex)
    {
        // Negative or out-of-range positions yield 0.0, the same as a centered axis, instead of
        // throwing.
        if (axisIndex < 0 || axisIndex >= Axes.Count)
            return 0.0;

        return Axes[axisIndex].NormalizedValue;
    }

    // Get left stick X/Y (typically axes 0 and 1)
    public double LeftStickX => GetAxisValue(0);
    /// <summary>
    /// Like LeftStickX, these read fixed positions in Axes and yield 0.0 when the collection is
    /// shorter. None of the stick properties raise change notifications.
    /// </summary>
    public double LeftStickY => GetAxisValue(1);

    // Get right stick X/Y (typically axes 2 and 3)
    public double RightStickX => GetAxisValue(2);
    public double RightStickY => GetAxisValue(3);


    // Deadzone handling properties
    public double TriggerDeadzone
    {
        get => _triggerDeadzone;
        set { if (_triggerDeadzone != value) { _triggerDeadzone = value; OnPropertyChanged(); } }
    }

    public double StickDeadzone
    {
        get => _stickDeadzone;
        set { if (_stickDeadzone != value) { _stickDeadzone = value; OnPropertyChanged(); } }
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // IEquatable implementation
    public bool Equals(ControllerInput? other)
    {
        if (other is null) return false;
        // Equality covers Id, GUID, Name and the vendor and product ids, but not the axes, buttons
        // or handles. GetHashCode combines the same five values.
        return Id == other.Id && 
               GUID == other.GUID && 
               Name == other.Name &&
               VendorId == other.VendorId &&
               ProductId == other.ProductId;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerInput);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, GUID, Name, VendorId, ProductId);
    }

    // Destructor to ensure SDL handles are cleaned up
    ~ControllerInput()
    {
        // Releases any still-open SDL handles when the object is collected without an explicit
        // CloseHandles call.
        CloseHandles();
    }
}

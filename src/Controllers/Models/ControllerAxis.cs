/*
 * Models one analog input of a controller: the raw signed 16-bit reading in Value is turned into a
 * scaled, clamped double by NormalizedValue, using the trigger flag, trigger deadzone, sensitivity
 * and inversion settings. Each setter raises PropertyChanged only when the stored value actually
 * changes. Value also raises it for NormalizedValue, because that property is recomputed from the
 * other fields on every read. Sensitivity and TriggerDeadzone are clamped in both their setters
 * and the full constructor, so stored values stay within 0.1–2.0 and 0.0–0.5.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace QuadeLia.Controllers.Models;

public class ControllerAxis : INotifyPropertyChanged, IEquatable<ControllerAxis>
{
    // Backing fields
    private string _name;
    private int _index;
    private short _value;
    private bool _isInverted;
    private double _sensitivity;
    private ControllerAction _mappedAction;
    private bool _isTrigger;
    private double _triggerDeadzone;

    [JsonIgnore]
    public string Id => Name;

    public string Name
    {
        get => _name;
        set { if (_name != value) { _name = value; OnPropertyChanged(); } }
    }

    public int Index
    {
        get => _index;
        set { if (_index != value) { _index = value; OnPropertyChanged(); } }
    }

    public short Value
    {
        get => _value;
        set { if (_value != value) { _value = value; OnPropertyChanged(); OnPropertyChanged(nameof(NormalizedValue)); } }
    }

    [JsonIgnore]
    public double NormalizedValue
    {
        // Worked examples: a stick axis with Value 16384 and sensitivity 1.5 gives 16384/32767 ≈
        // 0.5, times 1.5 = 0.75. Value -32768 gives about -1.00003, which the final clamp turns
        // into -1.0.
        get
        {
            // Normalize to -1.0 to 1.0 range
            // For triggers: 0 (or -32768) to 32767 -> 0.0 to 1.0
            // For analog sticks: -32768 to 32767 -> -1.0 to 1.0
            double normalized;

            if (IsTrigger)
            {
                // Trigger range: 0 to 32767 -> 0.0 to 1.0 (SDL triggers use 0 to SDL_JOYSTICK_AXIS_MAX)
                // trigger deadzone applied
                normalized = Math.Max(0, (int)_value) / 32767.0;
                if (normalized < TriggerDeadzone)
                    normalized = 0.0;
            }
            else
            {
                // Analog stick range: -32768 to 32767 -> -1.0 to 1.0
                normalized = _value / 32767.0;
            }

            // Apply sensitivity
            normalized *= Sensitivity;

            // Inversion runs after sensitivity, so an inverted trigger yields values from 0 down
            // to -1.0 rather than 0 up to 1.0.
            if (IsInverted)
                normalized = -normalized;

            // Clamp to valid range
            return Math.Max(-1.0, Math.Min(1.0, normalized));
        }
    }

    public bool IsInverted
    {
        get => _isInverted;
        set { if (_isInverted != value) { _isInverted = value; OnPropertyChanged(); } }
    }

    public double Sensitivity
    {
        get => _sensitivity;
        // Out-of-range input is clamped rather than rejected, e.g. 5.0 is stored as 2.0 and 0 as
        // 0.1. The change check compares the clamped value, so setting 5.0 when 2.0 is already
        // stored raises nothing.
        set { var clamped = Math.Max(0.1, Math.Min(2.0, value)); if (_sensitivity != clamped) { _sensitivity = clamped; OnPropertyChanged(); } }
    }

    public ControllerAction MappedAction
    {
        get => _mappedAction;
        set { if (_mappedAction != value) { _mappedAction = value; OnPropertyChanged(); } }
    }

    public bool IsTrigger
    {
        get => _isTrigger;
        set { if (_isTrigger != value) { _isTrigger = value; OnPropertyChanged(); } }
    }

    public double TriggerDeadzone
    {
        get => _triggerDeadzone;
        set { var clamped = Math.Max(0.0, Math.Min(0.5, value)); if (_triggerDeadzone != clamped) { _triggerDeadzone = clamped; OnPropertyChanged(); } }
    }

    public ControllerAxis()
    {
        _name = "Unknown";
        _index = 0;
        _value = 0;
        _isInverted = false;
        _sensitivity = 1.0;
        _mappedAction = ControllerAction.Unassigned;
        _isTrigger = false;
        _triggerDeadzone = 0.1;  // 10% deadzone for triggers
    }

    public ControllerAxis(string name, int index, short value = 0, bool isInverted = false,
                         double sensitivity = 1.0, ControllerAction mappedAction = ControllerAction.Unassigned,
                         bool isTrigger = false, double triggerDeadzone = 0.1)
    {
        _name = name;
        _index = index;
        _value = value;
        _isInverted = isInverted;
        _sensitivity = Math.Max(0.1, Math.Min(2.0, sensitivity));
        _mappedAction = mappedAction;
        _isTrigger = isTrigger;
        _triggerDeadzone = Math.Max(0.0, Math.Min(0.5, triggerDeadzone));
    }

    public ControllerAxis Copy()
    {
        // Goes through the full constructor, so the copy has the same clamped settings and current
        // Value but none of this instance's PropertyChanged subscribers.
        return new ControllerAxis(Name, Index, Value, IsInverted, Sensitivity, MappedAction, IsTrigger, TriggerDeadzone);
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // IEquatable implementation
    public bool Equals(ControllerAxis? other)
    {
        if (other is null) return false;
        // Only Index and Name are compared, so axes with different values, mappings or settings
        // still compare equal. GetHashCode combines the same two fields to stay consistent.
        return Index == other.Index && Name == other.Name;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerAxis);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Index, Name);
    }
}

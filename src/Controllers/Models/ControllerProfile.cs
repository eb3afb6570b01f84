/*
 * Holds a named, saved set of controller devices with their axis and button mappings, plus runtime
 * UI flags that are not serialized. Compatibility checks normalize the GUIDs of the stored devices
 * and a list of connected GUIDs in the same way, then compare them as sets. Computed properties
 * rescan the stored mappings on each read. Identity is the Id alone, and Copy keeps that Id, so a
 * copy and its source compare equal while holding independent device objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace QuadeLia.Controllers.Models;


public class ControllerProfile : INotifyPropertyChanged, IEquatable<ControllerProfile>
{
    // Backing fields
    private Guid _id;
    private string _name;
    private DateTime _createdDate;
    private DateTime _modifiedDate;
    private ObservableCollection<ControllerInput> _controllerSettings;
    private bool _isSelected;
    private bool _isCompatible;
    private bool _isActive;
    private bool _isModified;

    public Guid Id
    {
        get => _id;
        set { if (_id != value) { _id = value; OnPropertyChanged(); } }
    }

    public string Name
    {
        get => _name;
        // Renaming updates the modified timestamp through the field, so no separate ModifiedDate
        // notification is raised.
        set { if (_name != value) { _name = value; _modifiedDate = DateTime.UtcNow; OnPropertyChanged(); } }
    }

    public DateTime CreatedDate
    {
        get => _createdDate;
        set { if (_createdDate != value) { _createdDate = value; OnPropertyChanged(); } }
    }

    public DateTime ModifiedDate
    {
        get => _modifiedDate;
        set { if (_modifiedDate != value) { _modifiedDate = value; OnPropertyChanged(); } }
    }

    public ObservableCollection<ControllerInput> ControllerSettings
    {
        get => _controllerSettings;
        // Replacing the collection also notifies AssociatedGUIDs. Edits inside the existing
        // collection raise neither that notification nor a new modified date.
        set { if (_controllerSettings != value) { _controllerSettings = value; _modifiedDate = DateTime.UtcNow; OnPropertyChanged(); OnPropertyChanged(nameof(AssociatedGUIDs)); } }
    }


    [JsonIgnore]
    public List<string> AssociatedGUIDs => ControllerSettings?
        .Where(c => !string.IsNullOrEmpty(c.GUID))
        .Select(c => c.GUID)
        .ToList() ?? new List<string>();

    // Runtime properties (not serialized)
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    [JsonIgnore]
    public bool IsCompatible
    {
        get => _isCompatible;
        set { if (_isCompatible != value) { _isCompatible = value; OnPropertyChanged(); } }
    }

    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive != value) { _isActive = value; OnPropertyChanged(); } }
    }

    [JsonIgnore]
    public bool IsModified
    {
        get => _isModified;
        set { if (_isModified != value) { _isModified = value; OnPropertyChanged(); } }
    }

    [JsonIgnore]
    public int DeviceCount => ControllerSettings?.Count ?? 0;

    [JsonIgnore]
    public string DeviceCountSuffix => DeviceCount == 1 ? "" : "s";

    [JsonIgnore]
    public bool HasDLTMappings
    {
        get
        {
            if (ControllerSettings == null) return false;
            // True when any button on any device maps to one of the four DLT actions; axes are not
            // checked.
            return ControllerSettings.Any(device =>
                device.Buttons?.Any(b =>
                    b.MappedAction == ControllerAction.DLTLeftButton ||
                    b.MappedAction == ControllerAction.DLTRightButton ||
                    b.MappedAction == ControllerAction.DLTLeftAndClutchReset ||
                    b.MappedAction == ControllerAction.DLTRightAndClutchReset) == true);
        }
    }

    [JsonIgnore]
    public bool HasRCMappings
    {
        get
        {
            if (ControllerSettings == null) return false;
            foreach (var device in ControllerSettings)
            {
                // Pointer mappings count from either source: an axis mapped to MainPointerX or
                // MainPointerY, or a button mapped to a pointer direction.
                if (device.Axes?.Any(a => a.MappedAction == ControllerAction.MainPointerX || a.MappedAction == ControllerAction.MainPointerY) == true)
                    return true;
                if (device.Buttons?.Any(b => b.MappedAction == ControllerAction.MainPointerLeft || b.MappedAction == ControllerAction.MainPointerRight || b.MappedAction == ControllerAction.MainPointerUp || b.MappedAction == ControllerAction.MainPointerDown) == true)
                    return true;
            }
            return false;
        }
    }

    // Constructor
    public ControllerProfile()
    {
        _id = Guid.NewGuid();
        _name = "New Profile";
        _createdDate = DateTime.UtcNow;
        _modifiedDate = DateTime.UtcNow;
        _controllerSettings = new ObservableCollection<ControllerInput>();
    }

    public ControllerProfile(string name, ObservableCollection<ControllerInput> controllers = null)
    {
        _id = Guid.NewGuid();
        _name = name;
        _createdDate = DateTime.UtcNow;
        _modifiedDate = DateTime.UtcNow;
        // A null list becomes an empty collection, so DeviceCount and the GUID queries work on a
        // fresh profile.
        _controllerSettings = controllers ?? new ObservableCollection<ControllerInput>();
    }

    // Explicit ID overload so the profile can carry an existing GUID
    // rather than a brand-new random one.
    public ControllerProfile(System.Guid id, string name, ObservableCollection<ControllerInput> controllers)
    {
        // Both timestamps are still set to the current time.
        _id = id;
        _name = name;
        _createdDate = DateTime.UtcNow;
        _modifiedDate = DateTime.UtcNow;
        _controllerSettings = controllers ?? new ObservableCollection<ControllerInput>();
    }

    public ControllerProfile Copy()
    {
        var controllersCopy = new ObservableCollection<ControllerInput>();
        foreach (var controller in ControllerSettings)
        {
            controllersCopy.Add(controller.Copy());
        }

        // Id and both dates are restored after construction, so the copy keeps the original's
        // timestamps. Each device is copied with ControllerInput.Copy, which gives the copied
        // devices new Ids.
        return new ControllerProfile(Name, controllersCopy)
        {
            Id = Id,
            CreatedDate = CreatedDate,
            ModifiedDate = ModifiedDate
        };
    }

    // Check if profile is compatible with connected controllers.
    // Normalizes GUIDs by stripping "gamepad_"/"joystick_" prefixes so that
    // prefixed profile GUIDs match SDL's pure hex GUIDs.
    public bool IsCompatibleWith(IEnumerable<string> connectedGUIDs)
    {
        // Checks the prefixes case-insensitively and strips at most one, then upper-cases the rest
        // so hex case does not matter. Null or empty input becomes null and is filtered out.
        string Normalize(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            var g = guid;
            if (g.StartsWith("gamepad_", StringComparison.OrdinalIgnoreCase))
                g = g.Substring("gamepad_".Length);
            else if (g.StartsWith("joystick_", StringComparison.OrdinalIgnoreCase))
                g = g.Substring("joystick_".Length);
            return g.ToUpperInvariant();
        }

        var connectedSet = new HashSet<string>(
            (connectedGUIDs ?? Array.Empty<string>()).Select(Normalize).Where(g => !string.IsNullOrEmpty(g)));
        var profileSet = new HashSet<string>(
            AssociatedGUIDs.Select(Normalize).Where(g => !string.IsNullOrEmpty(g)));

        // Example: profile GUIDs "gamepad_03ab" and "03AB" both normalize to "03AB", so the
        // profile set has one entry. Connected ["03ab", "ffff"] contains it, giving true. A
        // profile with no usable GUIDs is never compatible.
        return profileSet.Count > 0 && profileSet.IsSubsetOf(connectedSet);
    }

    // Get missing controllers from profile. Uses Normalize for comparison.
    public List<string> GetMissingControllers(IEnumerable<string> connectedGUIDs)
    {
        // Same normalization as IsCompatibleWith, so both methods agree on which devices match.
        string Normalize(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            var g = guid;
            if (g.StartsWith("gamepad_", StringComparison.OrdinalIgnoreCase))
                g = g.Substring("gamepad_".Length);
            else if (g.StartsWith("joystick_", StringComparison.OrdinalIgnoreCase))
                g = g.Substring("joystick_".Length);
            return g.ToUpperInvariant();
        }

        var connectedSet = new HashSet<string>(
            (connectedGUIDs ?? Array.Empty<string>()).Select(Normalize).Where(g => !string.IsNullOrEmpty(g)));
        var profileSet = new HashSet<string>(
            AssociatedGUIDs.Select(Normalize).Where(g => !string.IsNullOrEmpty(g)));

        // Returns normalized GUIDs (prefix removed, upper case, no duplicates), not the strings
        // stored on the devices. A profile with no GUIDs yields an empty list, even though
        // IsCompatibleWith returns false for it.
        return profileSet.Except(connectedSet).ToList();
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // IEquatable implementation
    public bool Equals(ControllerProfile? other)
    {
        if (other is null) return false;
        // Only Id is compared, so two profiles with the same Id are equal whatever their names or
        // devices. The hash uses Id to match.
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerProfile);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}

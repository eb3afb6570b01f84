/*
 * Wraps a ControllerProfile for data binding: Id, Name, ControllerSettings and AssociatedGUIDs
 * read straight from the wrapped profile, and Name writes go straight into it. Five UI flags
 * (compatible, selected, active, modified, incomplete) live only here. When the profile raises its
 * own change events, they are re-raised under this class's property names, so bindings to derived
 * values refresh too. GetProfile returns the wrapped instance for saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuadeLia.Controllers.Models;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// ViewModel for ControllerProfile with UI-specific properties for display and selection state
    /// </summary>
    public class ControllerProfileViewModel : INotifyPropertyChanged
    {
        private readonly ControllerProfile _profile;
        private bool _isCompatible;
        private bool _isSelected;
        private bool _isActive;
        private bool _isModified;
        private bool _isIncomplete;

        public ControllerProfileViewModel(ControllerProfile profile)
        {
            _profile = profile;

            // Subscribe to profile property changes to update UI
            if (_profile != null)
            {
                // The handler is attached once and nothing in this class detaches it, so the
                // profile keeps this view model referenced while it lives.
                _profile.PropertyChanged += OnProfilePropertyChanged;
            }
        }

        // Expose underlying profile properties
        public Guid Id => _profile.Id;
        public string Name
        {
            get => _profile.Name;
            set
            {
                _profile.Name = value;
                // The name is passed explicitly here, though CallerMemberName would also yield
                // "Name" inside this setter.
                OnPropertyChanged(nameof(Name));
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<ControllerInput> ControllerSettings => _profile.ControllerSettings;
        public List<string> AssociatedGUIDs => _profile.AssociatedGUIDs;

        // Handle profile property changes
        private void OnProfilePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Forward Name changes
            if (e.PropertyName == nameof(ControllerProfile.Name))
            {
                OnPropertyChanged(nameof(Name));
            }
            // Forward ControllerSettings changes
            else if (e.PropertyName == nameof(ControllerProfile.ControllerSettings))
            {
                // DeviceCount and DeviceCountSuffix are computed from ControllerSettings, so they
                // are re-raised together with it; otherwise a bound device label would keep its
                // old count.
                OnPropertyChanged(nameof(ControllerSettings));
                OnPropertyChanged(nameof(DeviceCount));
                OnPropertyChanged(nameof(DeviceCountSuffix));
                OnPropertyChanged(nameof(AssociatedGUIDs));
            }
        }

        // UI State Properties
        public bool IsCompatible
        {
            get => _isCompatible;
            set
            {
                // The equality guard means assigning the current value raises no event, so
                // repeated refreshes cost nothing.
                if (_isCompatible != value)
                {
                    _isCompatible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsModified
        {
            get => _isModified;
            set
            {
                if (_isModified != value)
                {
                    _isModified = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsIncomplete
        {
            get => _isIncomplete;
            set
            {
                if (_isIncomplete != value)
                {
                    _isIncomplete = value;
                    OnPropertyChanged();
                }
            }
        }

        // Computed Properties for UI Display
        public int DeviceCount => ControllerSettings?.Count ?? 0;

        /// <summary>
        /// Plural suffix for a device label: a count of 1 gives "" ("1 device"), 0 or 3 give "s"
        /// ("0 devices", "3 devices"). A null settings collection counts as 0.
        /// </summary>
        public string DeviceCountSuffix => DeviceCount == 1 ? "" : "s";

        // Event Handling
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, which is why the flag setters
        /// call this with no argument. The forwarding handler must pass names itself, since its own
        /// member name would be wrong.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Get the underlying ControllerProfile for saving
        /// </summary>
        public ControllerProfile GetProfile()
        {
            // The UI flags are not copied into the returned profile.
            return _profile;
        }
    }
}

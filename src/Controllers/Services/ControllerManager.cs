/*
 * Keeps one shared set of live controllers in step with the devices SDL reports, and moves
 * mappings between those controllers and named profiles saved as indented JSON. InitializeAsync
 * loads the profile file and starts SDL. EnsurePollingActive then runs a dispatcher timer whose
 * Poll drains SDL events, rebuilds Controllers when a device comes or goes, and reads axis and
 * button state. Loading a profile copies its saved mappings onto connected controllers matched by
 * normalized GUID, and SyncControllersToActiveProfile copies them back. Live mappings are mirrored
 * in MappingManager: RebuildMappingManager refills it from scratch, and the clearing helpers
 * update a control and MappingManager together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using QuadeLia.Controllers.Models;
using QuadeLia.SDL3;

namespace QuadeLia.Controllers.Services
{
    /// <summary>
    /// The app-wide owner of the connected controllers (read through SDL3Wrapper), the saved mapping
    /// profiles and the active one. The live controllers carry the mappings in use; a profile is a
    /// saved copy of them, keyed to the controllers by GUID.
    /// </summary>
    public class ControllerManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy in its default thread-safe mode builds the single shared instance on the first read
        /// of Instance, pointed at the per-user application data file; tests build their own
        /// through the internal constructor instead.
        /// </summary>
        private static readonly Lazy<ControllerManager> _instance = new(() => new ControllerManager(DefaultProfilesPath));

        public static ControllerManager Instance => _instance.Value;

        public static string DefaultProfilesPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuadeLia",
            "controller_profiles.json");

        /// <summary>
        /// Shared by load and save, so the file is written indented and read back with the same
        /// settings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private readonly string _profilesFilePath;
        /// <summary>
        /// Held for the whole read or write, so LoadProfilesAsync and SaveProfilesAsync on this
        /// instance do not overlap on the file; a count of 1 makes it an async mutex.
        /// </summary>
        private readonly SemaphoreSlim _fileLock = new(1, 1);
        /// <summary>
        /// Created by the first EnsurePollingActive that finds a dispatcher and bound to that
        /// thread's queue; null until then.
        /// </summary>
        private DispatcherQueueTimer? _pollTimer;
        /// <summary>
        /// Set only after a load that did not throw, so InitializeAsync reads the file again after
        /// a failed load but not after finding no file.
        /// </summary>
        private bool _profilesLoaded;
        private ControllerProfile? _activeProfile;
        private bool _isEditingProfile;
        private bool _hasUnsavedChanges;
        private bool _isControllerConnected;

        /// <summary>
        /// Tests point this at a file they own.
        /// </summary>
        internal ControllerManager(string profilesFilePath)
        {
            _profilesFilePath = profilesFilePath;
        }

        public ObservableCollection<ControllerInput> Controllers { get; } = new();

        public ObservableCollection<ControllerProfile> Profiles { get; } = new();

        public ControllerMappingManager MappingManager { get; } = new();

        public bool IsInitialized { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised after the profiles were written to disk.
        /// </summary>
        public event EventHandler? ProfilesSaved;

        public ControllerProfile? ActiveProfile
        {
            get => _activeProfile;
            // Each setter raises PropertyChanged only when the value really changes, so assigning
            // the same value does not refresh bindings.
            set { if (_activeProfile != value) { _activeProfile = value; OnPropertyChanged(); } }
        }

        public bool IsEditingProfile
        {
            get => _isEditingProfile;
            set { if (_isEditingProfile != value) { _isEditingProfile = value; OnPropertyChanged(); } }
        }

        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set { if (_hasUnsavedChanges != value) { _hasUnsavedChanges = value; OnPropertyChanged(); } }
        }

        public bool IsControllerConnected
        {
            get => _isControllerConnected;
            // Private: only RefreshControllers and ResetAndReinitializeAsync set it, from the
            // controller count.
            private set { if (_isControllerConnected != value) { _isControllerConnected = value; OnPropertyChanged(); } }
        }

        #region Start and polling

        /// <summary>
        /// Loads the saved profiles once, starts SDL's joystick and gamepad subsystems and opens the
        /// attached devices. False when SDL cannot start (for example, its library is missing).
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            // Repeat calls after a successful start return at once, without touching the profiles
            // or SDL again.
            if (IsInitialized) return true;

            // Profiles are read before SDL starts, and only until one load succeeds, so a later
            // reset does not reread the file.
            if (!_profilesLoaded)
            {
                await LoadProfilesAsync();
            }

            // A start failure, whether reported as false or thrown, leaves IsInitialized false so
            // a later call can try again.
            try
            {
                if (!SDL3Wrapper.Initialize())
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Set before RefreshControllers so the device scan, and the polls after it, see an
            // initialized manager; the scan applies the active profile, if any, to each opened
            // device.
            IsInitialized = true;
            RefreshControllers();
            return true;
        }

        /// <summary>
        /// Closes every device, shuts SDL down and starts again.
        /// </summary>
        public async Task<bool> ResetAndReinitializeAsync()
        {
            // The timer is stopped first so a tick cannot read handles that are being closed; it
            // is not restarted here, so callers run EnsurePollingActive again after this returns
            // true.
            _pollTimer?.Stop();
            foreach (var controller in Controllers)
            {
                controller.CloseHandles();
            }
            // The list and MappingManager are emptied before SDL quits, so nothing keeps a handle
            // from the old session.
            Controllers.Clear();
            MappingManager.ClearAllAssignments();
            IsControllerConnected = false;

            // Quit runs only when SDL was started, so a reset after a failed start goes straight
            // to a fresh InitializeAsync.
            if (IsInitialized)
            {
                SDL3Wrapper.Quit();
                IsInitialized = false;
            }

            // ActiveProfile survives the reset, so the reopened devices take its mappings again in
            // RefreshControllers.
            return await InitializeAsync();
        }

        /// <summary>
        /// Starts (or restarts) the ~60 Hz poll on the calling thread's dispatcher: device arrivals
        /// and removals, then the axis and button state of the open devices.
        /// </summary>
        public void EnsurePollingActive()
        {
            // Without SDL there is nothing to poll, so no timer is made.
            if (!IsInitialized) return;

            if (_pollTimer == null)
            {
                // GetForCurrentThread returns null on a thread without a dispatcher queue, and
                // polling is then not started; otherwise the timer ticks on this thread, which is
                // also where Controllers is changed.
                var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
                if (dispatcherQueue == null) return;

                _pollTimer = dispatcherQueue.CreateTimer();
                // 16 ms gives about 62 ticks a second.
                _pollTimer.Interval = TimeSpan.FromMilliseconds(16);
                _pollTimer.Tick += (_, _) => Poll();
            }

            // A call while the timer runs does nothing; after a Stop, the same timer restarts on
            // the dispatcher it was created on.
            if (!_pollTimer.IsRunning)
            {
                _pollTimer.Start();
            }
        }

        private void Poll()
        {
            try
            {
                bool devicesChanged = false;
                // Every queued event is drained each tick; only device arrivals and removals
                // matter here, and all other event types are discarded.
                while (SDL3Wrapper.PollEvent(out var evt))
                {
                    switch (evt.type)
                    {
                        case SDL_EventType.SDL_EVENT_JOYSTICK_ADDED:
                        case SDL_EventType.SDL_EVENT_JOYSTICK_REMOVED:
                        case SDL_EventType.SDL_EVENT_GAMEPAD_ADDED:
                        case SDL_EventType.SDL_EVENT_GAMEPAD_REMOVED:
                            devicesChanged = true;
                            break;
                    }
                }

                // Several arrivals or removals in one tick lead to a single rescan.
                if (devicesChanged)
                {
                    RefreshControllers();
                }

                // State is read on every tick, even when no events arrived.
                RefreshConnectedControllerInputState();
            }
            catch (Exception)
            {
                // A failed poll is dropped; the next tick tries again.
            }
        }

        /// <summary>
        /// Brings Controllers in line with the devices SDL reports: closes the removed ones and
        /// opens the new ones, which take the active profile's mappings.
        /// </summary>
        private void RefreshControllers()
        {
            // ids holds the instance IDs SDL knows now; an attached device keeps its ID, so
            // matching on JoystickId tells old devices from new ones.
            var ids = SDL3Wrapper.GetJoystickIDs();

            // ToList takes a snapshot so removing from Controllers does not disturb the
            // enumeration.
            foreach (var gone in Controllers.Where(c => !ids.Contains(c.JoystickId)).ToList())
            {
                gone.CloseHandles();
                Controllers.Remove(gone);
            }

            foreach (var id in ids)
            {
                // Devices already open are skipped, so a rescan leaves their live mappings
                // untouched.
                if (Controllers.Any(c => c.JoystickId == id)) continue;

                var controller = OpenController(id);
                // A device SDL fails to open is not added, so the next rescan tries it again.
                if (controller == null) continue;

                // With no active profile, a new device keeps the mappings it was constructed with.
                if (ActiveProfile != null)
                {
                    ApplySettings(controller, FindSettings(ActiveProfile, controller));
                }
                Controllers.Add(controller);
            }

            // Indexes are renumbered after removals so they run 0..Count-1 in list order; removing
            // the first of three devices turns indexes 1 and 2 into 0 and 1.
            for (int i = 0; i < Controllers.Count; i++)
            {
                Controllers[i].Index = i;
            }

            // Rebuilding from the live controllers drops the assignments of removed devices and
            // adds those of new ones.
            RebuildMappingManager();
            IsControllerConnected = Controllers.Count > 0;
        }

        private static ControllerInput? OpenController(int joystickId)
        {
            // A zero handle means SDL could not open the device, and no ControllerInput is made.
            nint joystick = SDL3Wrapper.OpenJoystick(joystickId);
            if (joystick == nint.Zero) return null;

            // isGamepad is recomputed from the gamepad handle, so a device SDL recognizes as a
            // gamepad but cannot open as one falls back to raw joystick reading.
            bool isGamepad = SDL3Wrapper.IsGamepad(joystickId);
            nint gamepad = isGamepad ? SDL3Wrapper.OpenGamepad(joystickId) : nint.Zero;
            isGamepad = gamepad != nint.Zero;

            string name = isGamepad ? SDL3Wrapper.GetGamepadName(gamepad) : SDL3Wrapper.GetJoystickName(joystick);
            // The GUID read from the open handle is preferred; the lookup by instance ID is used
            // only when it comes back empty.
            string guid = SDL3Wrapper.GetJoystickGUIDFromHandle(joystick);
            if (string.IsNullOrEmpty(guid))
            {
                guid = SDL3Wrapper.GetJoystickGUID(joystickId);
            }

            var axes = new ObservableCollection<ControllerAxis>();
            var buttons = new ObservableCollection<ControllerButton>();
            if (isGamepad)
            {
                // Gamepads are read through SDL's gamepad layout, so index N is SDL_GamepadAxis N
                // and SDL_GamepadButton N, the indices DefaultControllerMappings and JoystickMaps use.
                for (int i = 0; i < (int)SDL_GamepadAxis.SDL_GAMEPAD_AXIS_MAX; i++)
                {
                    // Only axes the mapping has are listed, but each keeps its SDL index: a pad
                    // without a right stick yields indices 0, 1, 4 and 5, which is why later
                    // lookups match on Index rather than list position.
                    if (!SDL3Native.SDL_GamepadHasAxis(gamepad, (SDL_GamepadAxis)i)) continue;
                    // Trigger axes are flagged because SDL reports them from 0 to 32767, while
                    // stick axes run from -32768 to 32767.
                    bool isTrigger = i == (int)SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFT_TRIGGER ||
                                     i == (int)SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHT_TRIGGER;
                    axes.Add(new ControllerAxis(JoystickMaps.GetAxisName(name, i), i, isTrigger: isTrigger));
                }
                for (int i = 0; i < (int)SDL_GamepadButton.SDL_GAMEPAD_BUTTON_COUNT; i++)
                {
                    if (!SDL3Native.SDL_GamepadHasButton(gamepad, (SDL_GamepadButton)i)) continue;
                    buttons.Add(new ControllerButton(JoystickMaps.GetButtonName(name, i), i));
                }
            }
            else
            {
                // A plain joystick lists every raw axis and button from index 0 up to the counts
                // SDL reports.
                int axisCount = SDL3Native.SDL_GetNumJoystickAxes(joystick);
                for (int i = 0; i < axisCount; i++)
                {
                    axes.Add(new ControllerAxis(JoystickMaps.GetAxisName(name, i), i));
                }
                int buttonCount = SDL3Native.SDL_GetNumJoystickButtons(joystick);
                for (int i = 0; i < buttonCount; i++)
                {
                    buttons.Add(new ControllerButton(JoystickMaps.GetButtonName(name, i), i));
                }
            }

            // Index starts at 0 and is set to the list position by RefreshControllers.
            var controller = new ControllerInput(guid, name, 0, axes, buttons, isGamepad)
            {
                JoystickId = joystickId,
                SDLJoystickHandle = joystick,
                SDLGamepadHandle = gamepad
            };
            // Connection type, battery level and the connected state are recorded once, at open;
            // polling does not refresh them.
            controller.BluetoothInfo.ConnectionType = SDL3Wrapper.GetControllerConnectionType(joystick);
            controller.BluetoothInfo.BatteryLevel = SDL3Wrapper.GetJoystickBatteryLevel(joystick);
            controller.BluetoothInfo.ConnectionState = ConnectionState.Connected;
            controller.BluetoothInfo.LastConnected = DateTime.Now;
            return controller;
        }

        /// <summary>
        /// Reads the current axis and button state of every open device into its ControllerInput.
        /// </summary>
        public void RefreshConnectedControllerInputState()
        {
            if (!IsInitialized) return;

            // SDL_UpdateJoysticks brings SDL's device state up to date before the reads below, so
            // this also works when called outside Poll.
            SDL3Native.SDL_UpdateJoysticks();
            foreach (var controller in Controllers)
            {
                // The gamepad handle is preferred, and the casts rely on OpenController having
                // built each Index from SDL's gamepad enums.
                if (controller.SDLGamepadHandle != nint.Zero)
                {
                    foreach (var axis in controller.Axes)
                        axis.Value = SDL3Native.SDL_GetGamepadAxis(controller.SDLGamepadHandle, (SDL_GamepadAxis)axis.Index);
                    foreach (var button in controller.Buttons)
                        button.Pressed = SDL3Native.SDL_GetGamepadButton(controller.SDLGamepadHandle, (SDL_GamepadButton)button.Index);
                }
                else if (controller.SDLJoystickHandle != nint.Zero)
                {
                    // Raw joysticks are read by plain index, matching the 0..count-1 indices built
                    // in OpenController.
                    foreach (var axis in controller.Axes)
                        axis.Value = SDL3Native.SDL_GetJoystickAxis(controller.SDLJoystickHandle, axis.Index);
                    foreach (var button in controller.Buttons)
                        button.Pressed = SDL3Native.SDL_GetJoystickButton(controller.SDLJoystickHandle, button.Index);
                }
            }
        }

        #endregion

        #region Profiles

        public async Task LoadProfilesAsync()
        {
            List<ControllerProfile>? loaded = null;
            // The lock covers only the file read and parse; Profiles is updated after it is
            // released.
            await _fileLock.WaitAsync();
            try
            {
                // A missing file leaves loaded null, which still counts as a completed load and
                // leaves Profiles as they are.
                if (File.Exists(_profilesFilePath))
                {
                    var json = await File.ReadAllTextAsync(_profilesFilePath);
                    // A file holding the JSON literal null also deserializes to null and is
                    // treated like a missing file.
                    loaded = JsonSerializer.Deserialize<List<ControllerProfile>>(json, JsonOptions);
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves the profiles as they are.
                return;
            }
            finally
            {
                // Runs also when the catch returns, so a failed load does not leave the lock held.
                _fileLock.Release();
            }

            _profilesLoaded = true;
            if (loaded == null) return;

            // A successful parse replaces the whole list, so profiles created in memory but not
            // yet saved are dropped.
            Profiles.Clear();
            foreach (var profile in loaded)
            {
                Profiles.Add(profile);
            }

            // Keep the active profile pointing at the instance in the list, so edits are saved.
            if (ActiveProfile != null)
            {
                // Matching is by Id; when the file has no profile with that Id, the previous
                // instance stays active though it is no longer in Profiles.
                ActiveProfile = Profiles.FirstOrDefault(p => p.Id == ActiveProfile.Id) ?? ActiveProfile;
            }
        }

        public async Task SaveProfilesAsync()
        {
            // Write errors are not caught here: they reach the caller, and HasUnsavedChanges and
            // ProfilesSaved are then left untouched.
            await _fileLock.WaitAsync();
            try
            {
                var directory = Path.GetDirectoryName(_profilesFilePath);
                // A bare file name has no directory part, so nothing is created; CreateDirectory
                // does nothing when the folder already exists.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Each save rewrites every profile in the list, not just the changed one.
                var json = JsonSerializer.Serialize(Profiles.ToList(), JsonOptions);
                await File.WriteAllTextAsync(_profilesFilePath, json);
            }
            finally
            {
                _fileLock.Release();
            }

            HasUnsavedChanges = false;
            ProfilesSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A new profile holding a copy of the connected controllers and their current mappings.
        /// </summary>
        public ControllerProfile CreateProfile(string name)
        {
            // Controllers are copied so later edits to the live mappings do not reach the profile;
            // the new profile is neither made active nor written to disk here.
            var settings = new ObservableCollection<ControllerInput>(Controllers.Select(c => c.Copy()));
            var profile = new ControllerProfile(name, settings);
            Profiles.Add(profile);
            return profile;
        }

        public void RemoveProfile(ControllerProfile profile)
        {
            // Only the in-memory list changes; the file keeps the profile until SaveProfilesAsync
            // runs.
            Profiles.Remove(profile);
        }

        /// <summary>
        /// Makes the profile active and puts its mappings on the connected controllers it holds
        /// (matched by GUID); controllers it doesn't hold are left unmapped.
        /// </summary>
        public void LoadProfile(ControllerProfile profile)
        {
            ActiveProfile = profile;
            foreach (var controller in Controllers)
            {
                // A null profile is accepted and resets every connected controller to unmapped,
                // not inverted and sensitivity 1.0.
                ApplySettings(controller, profile == null ? null : FindSettings(profile, controller));
            }
            // MappingManager is rebuilt after all controllers change, because ApplySettings edits
            // only the controls.
            RebuildMappingManager();
            // The controllers now match the profile exactly, so nothing is unsaved.
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// Writes the connected controllers' mappings into the active profile.
        /// </summary>
        public void SyncControllersToActiveProfile()
        {
            var profile = ActiveProfile;
            if (profile == null) return;

            // Only connected controllers are synced; entries for controllers that are absent now
            // stay in the profile unchanged.
            foreach (var controller in Controllers)
            {
                // A controller the profile has not seen is added as a full copy; one it already
                // holds is updated in place, so saved entries for other indices stay.
                var settings = FindSettings(profile, controller);
                if (settings == null)
                {
                    profile.ControllerSettings.Add(controller.Copy());
                    continue;
                }

                foreach (var axis in controller.Axes)
                {
                    var saved = settings.Axes.FirstOrDefault(a => a.Index == axis.Index);
                    if (saved == null)
                    {
                        settings.Axes.Add(axis.Copy());
                        continue;
                    }
                    // Only the mapping fields are copied onto an existing saved axis; its other
                    // saved data stays.
                    saved.MappedAction = axis.MappedAction;
                    saved.IsInverted = axis.IsInverted;
                    saved.Sensitivity = axis.Sensitivity;
                    saved.TriggerDeadzone = axis.TriggerDeadzone;
                }
                foreach (var button in controller.Buttons)
                {
                    var saved = settings.Buttons.FirstOrDefault(b => b.Index == button.Index);
                    if (saved == null)
                    {
                        settings.Buttons.Add(button.Copy());
                        continue;
                    }
                    saved.MappedAction = button.MappedAction;
                }
            }
            // Nothing is written to disk and HasUnsavedChanges is not set here; SaveProfilesAsync
            // persists the result.
            profile.ModifiedDate = DateTime.UtcNow;
        }

        /// <summary>
        /// True when a connected controller's mappings differ from what the active profile holds.
        /// </summary>
        public bool HasProfileBeenModified()
        {
            var profile = ActiveProfile;
            // With no active profile there is nothing to differ from, so the answer is false.
            if (profile == null) return false;

            foreach (var controller in Controllers)
            {
                // settings is null for a controller the profile does not hold, and each of its
                // controls is then compared against unassigned.
                var settings = FindSettings(profile, controller);
                foreach (var axis in controller.Axes)
                {
                    var saved = settings?.Axes.FirstOrDefault(a => a.Index == axis.Index);
                    // A control with no saved entry counts as modified only when it is mapped,
                    // because unmapped is what loading the profile would have given it.
                    if (saved == null)
                    {
                        if (axis.MappedAction != ControllerAction.Unassigned) return true;
                        continue;
                    }
                    // Action, inversion and sensitivity are compared by exact equality, so a saved
                    // sensitivity of 1.0 against a live 1.05 reports a change.
                    if (saved.MappedAction != axis.MappedAction ||
                        saved.IsInverted != axis.IsInverted ||
                        saved.Sensitivity != axis.Sensitivity)
                        return true;
                }
                foreach (var button in controller.Buttons)
                {
                    var saved = settings?.Buttons.FirstOrDefault(b => b.Index == button.Index);
                    // A missing saved button is treated as unassigned, so one comparison covers
                    // both cases.
                    if ((saved?.MappedAction ?? ControllerAction.Unassigned) != button.MappedAction) return true;
                }
            }
            return false;
        }

        public List<string> GetConnectedControllerGUIDs()
        {
            // Controllers with an empty GUID are left out, so the list can be shorter than
            // Controllers.
            return Controllers.Where(c => !string.IsNullOrEmpty(c.GUID)).Select(c => c.GUID).ToList();
        }

        public List<ControllerProfile> GetMatchingProfiles(IEnumerable<string> connectedGUIDs)
        {
            // Materialized once so a lazy sequence is not enumerated again for each profile.
            var guids = connectedGUIDs.ToList();
            return Profiles.Where(p => p.IsCompatibleWith(guids)).ToList();
        }

        private static ControllerInput? FindSettings(ControllerProfile profile, ControllerInput controller)
        {
            // Both sides are normalized, so a GUID saved with a gamepad_ prefix still finds the
            // same device read as a plain joystick; the first match wins, and two devices with the
            // same GUID share one saved entry. A null ControllerSettings gives null.
            var guid = NormalizeGuid(controller.GUID);
            return profile.ControllerSettings?.FirstOrDefault(s => NormalizeGuid(s.GUID) == guid);
        }

        /// <summary>
        /// Same rule as ControllerProfile.IsCompatibleWith: "gamepad_"/"joystick_" prefixes and case
        /// don't count.
        /// </summary>
        private static string? NormalizeGuid(string guid)
        {
            // An empty or null GUID becomes null, so a controller with no GUID matches a saved
            // entry that also has none.
            if (string.IsNullOrEmpty(guid)) return null;
            if (guid.StartsWith("gamepad_", StringComparison.OrdinalIgnoreCase))
                guid = guid.Substring("gamepad_".Length);
            else if (guid.StartsWith("joystick_", StringComparison.OrdinalIgnoreCase))
                guid = guid.Substring("joystick_".Length);
            // For example, "gamepad_ab12" and "AB12" both normalize to "AB12".
            return guid.ToUpperInvariant();
        }

        private static void ApplySettings(ControllerInput controller, ControllerInput? settings)
        {
            // Saved values are found per control by Index; with no saved entry, or null settings,
            // a control falls back to unassigned, not inverted and sensitivity 1.0.
            foreach (var axis in controller.Axes)
            {
                var saved = settings?.Axes.FirstOrDefault(a => a.Index == axis.Index);
                axis.MappedAction = saved?.MappedAction ?? ControllerAction.Unassigned;
                axis.IsInverted = saved?.IsInverted ?? false;
                axis.Sensitivity = saved?.Sensitivity ?? 1.0;
                // TriggerDeadzone has no reset value: without a saved entry the control keeps its
                // current deadzone.
                if (saved != null) axis.TriggerDeadzone = saved.TriggerDeadzone;
            }
            foreach (var button in controller.Buttons)
            {
                var saved = settings?.Buttons.FirstOrDefault(b => b.Index == button.Index);
                button.MappedAction = saved?.MappedAction ?? ControllerAction.Unassigned;
            }
        }

        private void RebuildMappingManager()
        {
            // Cleared first so assignments from removed devices or earlier mappings do not
            // survive; unassigned controls are not registered.
            MappingManager.ClearAllAssignments();
            foreach (var controller in Controllers)
            {
                foreach (var axis in controller.Axes.Where(a => a.MappedAction != ControllerAction.Unassigned))
                    MappingManager.AssignAction(axis.MappedAction, axis);
                foreach (var button in controller.Buttons.Where(b => b.MappedAction != ControllerAction.Unassigned))
                    MappingManager.AssignAction(button.MappedAction, button);
            }
        }

        #endregion

        #region Mapping queries and conflict clearing

        /// <summary>
        /// Frees an action from every button that holds it, alone or as part of a combined action.
        /// </summary>
        public void ClearMappedAction(ControllerAction action)
        {
            // Buttons on every connected controller are checked; axes are left to
            // ClearMappedAxisAction.
            foreach (var button in Controllers.SelectMany(c => c.Buttons))
            {
                // A combined mapping is cleared whole: a button holding a combined action that
                // includes the one asked for becomes unassigned and loses its other parts too.
                if (button.MappedAction == action ||
                    (button.MappedAction.IsCombinedAction() && button.MappedAction.GetIndividualActions().Contains(action)))
                {
                    // MappingManager is cleared before the field is reset, keeping the two in
                    // step; each clearing method below does the same.
                    MappingManager.ClearAssignment(button);
                    button.MappedAction = ControllerAction.Unassigned;
                }
            }
        }

        /// <summary>
        /// Frees an axis action from every axis that holds it.
        /// </summary>
        public void ClearMappedAxisAction(ControllerAction action)
        {
            // Only axes holding exactly this action are cleared.
            foreach (var axis in Controllers.SelectMany(c => c.Axes).Where(a => a.MappedAction == action))
            {
                MappingManager.ClearAssignment(axis);
                axis.MappedAction = ControllerAction.Unassigned;
            }
        }

        /// <summary>
        /// Unmaps the axes whose action conflicts with a button action (MainPointerX for
        /// MainPointerLeft, ...).
        /// </summary>
        public void ClearConflictingAxisMappings(ControllerAction buttonAction)
        {
            var conflicts = buttonAction.GetConflictingActions();
            // Every connected controller is checked, so mapping a button on one device can unmap
            // an axis on another.
            foreach (var axis in Controllers.SelectMany(c => c.Axes).Where(a => conflicts.Contains(a.MappedAction)))
            {
                MappingManager.ClearAssignment(axis);
                axis.MappedAction = ControllerAction.Unassigned;
            }
        }

        /// <summary>
        /// Unmaps the buttons whose action conflicts with an axis action (MainPointerLeft/Right for
        /// MainPointerX, ...).
        /// </summary>
        public void ClearConflictingButtonMappings(ControllerAction axisAction)
        {
            var conflicts = axisAction.GetConflictingActions();
            foreach (var button in Controllers.SelectMany(c => c.Buttons).Where(b => conflicts.Contains(b.MappedAction)))
            {
                MappingManager.ClearAssignment(button);
                button.MappedAction = ControllerAction.Unassigned;
            }
        }

        /// <summary>
        /// The name of the axis that holds the action or one that conflicts with it, or null.
        /// </summary>
        public string? GetAxisMappingInfo(ControllerAction action)
        {
            var conflicts = action.GetConflictingActions();
            // The first match in controller order wins; the Unassigned test keeps a query for
            // Unassigned, or a conflict list that includes it, from matching every free axis.
            var axis = Controllers.SelectMany(c => c.Axes)
                .FirstOrDefault(a => a.MappedAction != ControllerAction.Unassigned &&
                                     (a.MappedAction == action || conflicts.Contains(a.MappedAction)));
            return axis?.Name;
        }

        /// <summary>
        /// The combined action (display name) that already includes this action, or null.
        /// </summary>
        public string? GetCombinedActionMappingInfo(ControllerAction action)
        {
            // b.MappedAction != action skips a button whose combined action is exactly the one
            // asked about, so only a different combined action containing it is reported.
            var button = Controllers.SelectMany(c => c.Buttons)
                .FirstOrDefault(b => b.MappedAction.IsCombinedAction() &&
                                     b.MappedAction != action &&
                                     b.MappedAction.GetIndividualActions().Contains(action));
            return button?.MappedAction.GetDisplayName();
        }

        /// <summary>
        /// Whether a control other than <paramref name="except"/> holds the action.
        /// </summary>
        public bool IsActionMapped(ControllerAction action, ControllerButton? except)
        {
            // except filters only buttons: any axis holding the action counts, and a null except
            // lets every button count.
            return Controllers.Any(c =>
                c.Buttons.Any(b => b != except && b.MappedAction == action) ||
                c.Axes.Any(a => a.MappedAction == action));
        }

        #endregion

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the property name when a setter calls this without an
            // argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

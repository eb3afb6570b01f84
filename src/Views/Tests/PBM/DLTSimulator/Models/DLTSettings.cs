/*
 * Holds the simulator's user settings in a single, lazily created object that raises change
 * notifications, and stores part of them in a JSON file in the user's application data folder.
 * Most setters first normalize the new value by clamping it, snapping it to a fixed step, or
 * mapping it to "full" or practice. They then raise PropertyChanged for the property and any
 * property derived from it, and call SaveSettings, which copies the stored fields into the private
 * DLTSettingsData snapshot and writes it to the file. LoadSettings copies the other way, both at
 * construction and on ReloadFromDisk. The controller, purchase and review-mode values live only in
 * memory, and SuppressSave lets callers change values without writing the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models
{
    public class DLTSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// When true, SaveSettings returns at once, but setters still update the in-memory value
        /// and raise PropertyChanged, so memory and the file can differ until a later save.
        /// </summary>
        public bool SuppressSave { get; set; } = false;
        private const bool SIMULATE_CONTROLLER_CONNECTION = false; // flip to true to locally test the joystick UI switches

        private static DLTSettings _instance;
        public const string PracticeTrainingModeValue = "practice";

        /// <summary>
        /// Uses double-checked locking, so concurrent first calls build only one instance. _lock is
        /// a static field set up by its initializer before this getter can run, even though it is
        /// declared further down.
        /// </summary>
        public static DLTSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DLTSettings();
                        }
                    }
                }
                return _instance;
            }
        }

        private string _trainingMode = PracticeTrainingModeValue;
        private int _timeForGame = 240;
        private double _voiceRate = 2.0;
        private bool _isSlowSpeed = true;
        private bool _displayDRTScore = true;
        private bool _displayDesiredTGTEar = true;
        private PreferredTGTEar _preferredTGTEar = PreferredTGTEar.Random;
        private bool _isDLTSoundOn = false;
        private bool _isControllerConnectedDLT = false;
        private int _minPassingScore = 80;
        private bool _hasPurchasedJoystickUsage = false;
        private bool _isAppleReviewTestingMode = false;
        private int _selectedControllerIndex = 0;
        private Dictionary<string, bool> _controllerVendorName = new Dictionary<string, bool>();

        /// <summary>
        /// Every save and load goes through this path. The test constructor replaces it before
        /// LoadSettings runs, so that constructor never reads the default file.
        /// </summary>
        private readonly string _settingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuadeLia",
            "dlt_settings.json");

        private DLTSettings()
        {
            LoadSettings();
        }

        /// <summary>
        /// Tests point the settings at a file they own.
        /// </summary>
        internal DLTSettings(string settingsFilePath)
        {
            _settingsFilePath = settingsFilePath;
            LoadSettings();
        }

        public string TrainingMode
        {
            get { return _trainingMode; }
            set
            {
                // Any value other than "full", compared without regard to case, becomes practice,
                // and that includes null. For example, "FULL" is stored as "full" and "expert" is
                // stored as "practice".
                string newValue = string.Equals(value, "full", StringComparison.OrdinalIgnoreCase)
                    ? "full"
                    : PracticeTrainingModeValue;

                if (_trainingMode != newValue)
                {
                    _trainingMode = newValue;
                    OnPropertyChanged(nameof(TrainingMode));
                    // IsFullTrainingMode is derived from _trainingMode, so bindings to it only
                    // refresh if it is announced here as well.
                    OnPropertyChanged(nameof(IsFullTrainingMode));
                    SaveSettings();
                }
            }
        }

        [JsonIgnore]
        public bool IsFullTrainingMode => string.Equals(_trainingMode, "full", StringComparison.OrdinalIgnoreCase);

        public void CycleTrainingMode()
        {
            // Works by assigning through the setter, so the switch also raises both change events
            // and saves.
            TrainingMode = IsFullTrainingMode ? PracticeTrainingModeValue : "full";
        }

        public string GetTrainingModeImageAsset()
        {
            string asset = IsFullTrainingMode
                ? "dlt_menu_scene_mode_full_image.png"
                : "dlt_menu_scene_mode_practice_image.png";

            // The ms-appx scheme refers to files packaged with the app, and the path segments must
            // match the asset folders exactly.
            return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/" + asset;
        }


        /// <summary>
        /// Time for game setting (in seconds, 60-600 = 1-10 minutes)
        /// </summary>
        public int TimeForGame
        {
            get { return _timeForGame; }
            set
            {
                // Clamp between 60 and 600 seconds (1-10 minutes)
                if (value < 60) value = 60;
                // For example, 30 is stored as 60 and 900 is stored as 600. A clamped value that
                // equals the current one raises no event and does not save.
                if (value > 600) value = 600;
                
                if (_timeForGame != value)
                {
                    _timeForGame = value;
                    OnPropertyChanged(nameof(TimeForGame));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Voice synthesis rate (0.1 = super fast, 0.25 = fast, 0.5 = normal, 1.0 = slow, 2.0 = super slow)
        /// </summary>
        public double VoiceRate
        {
            get { return _voiceRate; }
            set
            {
                // Snap to one of: 0.1s, 0.25s, 0.5s, 1.0s, 2.0s
                if (value <= 0.1) value = 0.1;
                else if (value <= 0.25) value = 0.25;
                else if (value <= 0.5) value = 0.5;
                else if (value <= 1.0) value = 1.0;
                else value = 2.0;
                
                // Compares with a tolerance rather than exact double equality. Since the value has
                // just been snapped to a step, any real change is far larger than 0.001.
                if (Math.Abs(_voiceRate - value) > 0.001)
                {
                    _voiceRate = value;
                    OnPropertyChanged(nameof(VoiceRate));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Cycles through voice rates (0.1s -> 0.25s -> 0.5s -> 1.0s -> 2.0s -> 0.1s)
        /// </summary>
        public void CycleVoiceRate()
        {
            // Each branch moves to the next step up and wraps 2.0 back to 0.1, so 0.5 becomes 1.0.
            // A value below 0.1 can only come from the file, because LoadSettings skips the
            // snapping, and it lands on 0.1.
            if (_voiceRate >= 2.0)
                VoiceRate = 0.1; // Super fast
            else if (_voiceRate >= 1.0)
                VoiceRate = 2.0; // Super slow
            else if (_voiceRate >= 0.5)
                VoiceRate = 1.0; // Slow
            else if (_voiceRate >= 0.25)
                VoiceRate = 0.5; // Normal
            else if (_voiceRate >= 0.1)
                VoiceRate = 0.25; // Fast
            else
                VoiceRate = 0.1; // Back to super fast
        }

        /// <summary>
        /// Game speed (true = slow, false = fast)
        /// </summary>
        public bool IsSlowSpeed
        {
            get { return _isSlowSpeed; }
            set
            {
                if (_isSlowSpeed != value)
                {
                    _isSlowSpeed = value;
                    OnPropertyChanged(nameof(IsSlowSpeed));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Display DRT Score setting
        /// </summary>
        public bool DisplayDRTScore
        {
            get { return _displayDRTScore; }
            set
            {
                if (_displayDRTScore != value)
                {
                    _displayDRTScore = value;
                    OnPropertyChanged(nameof(DisplayDRTScore));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Display Desired TGT Ear setting
        /// </summary>
        public bool DisplayDesiredTGTEar
        {
            get { return _displayDesiredTGTEar; }
            set
            {
                if (_displayDesiredTGTEar != value)
                {
                    _displayDesiredTGTEar = value;
                    OnPropertyChanged(nameof(DisplayDesiredTGTEar));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Preferred TGT Ear setting (Left, Right, or Random)
        /// </summary>
        public PreferredTGTEar PreferredTGTEar
        {
            get { return _preferredTGTEar; }
            set
            {
                if (_preferredTGTEar != value)
                {
                    _preferredTGTEar = value;
                    OnPropertyChanged(nameof(PreferredTGTEar));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Cycles through preferred TGT Ear options
        /// </summary>
        public void CyclePreferredTGTEar()
        {
            // The cycle runs Left to Right, Right to Random, and Random back to Left. Any other
            // enum value goes to Random.
            PreferredTGTEar = PreferredTGTEar switch
            {
                PreferredTGTEar.Left => PreferredTGTEar.Right,
                PreferredTGTEar.Right => PreferredTGTEar.Random,
                PreferredTGTEar.Random => PreferredTGTEar.Left,
                _ => PreferredTGTEar.Random
            };
        }

        public bool IsDLTSoundOn
        {
            get { return _isDLTSoundOn; }
            set
            {
                if (_isDLTSoundOn != value)
                {
                    _isDLTSoundOn = value;
                    OnPropertyChanged(nameof(IsDLTSoundOn));
                    SaveSettings();
                }
            }
        }

        public bool IsControllerConnectedDLT
        {
            get { return _isControllerConnectedDLT; }
            set
            {
                // Unlike the persisted flags, this raises an event but never calls SaveSettings,
                // so the value starts as false on every launch.
                if (_isControllerConnectedDLT != value)
                {
                    _isControllerConnectedDLT = value;
                    OnPropertyChanged(nameof(IsControllerConnectedDLT));
                }
            }
        }

        /// <summary>
        /// Minimum passing score percentage (0-100)
        /// </summary>
        public int MinPassingScore
        {
            get { return _minPassingScore; }
            set
            {
                // The value is stored exactly as given, with no clamping like TimeForGame has.
                if (_minPassingScore != value)
                {
                    _minPassingScore = value;
                    OnPropertyChanged(nameof(MinPassingScore));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Tracks whether user has purchased joystick usage (in-memory only)
        /// </summary>
        [JsonIgnore]
        public bool HasPurchasedJoystickUsage
        {
            get { return _hasPurchasedJoystickUsage; }
            set
            {
                if (_hasPurchasedJoystickUsage != value)
                {
                    _hasPurchasedJoystickUsage = value;
                    OnPropertyChanged(nameof(HasPurchasedJoystickUsage));
                }
            }
        }

        /// <summary>
        /// True when Apple Review Testing Mode is active.
        /// </summary>
        [JsonIgnore]
        public bool IsAppleReviewTestingMode
        {
            get { return _isAppleReviewTestingMode; }
            set
            {
                if (_isAppleReviewTestingMode != value)
                {
                    _isAppleReviewTestingMode = value;
                    OnPropertyChanged(nameof(IsAppleReviewTestingMode));
                }
            }
        }

        /// <summary>
        /// Currently selected controller index
        /// </summary>
        [JsonIgnore]
        public int SelectedControllerIndex
        {
            get { return _selectedControllerIndex; }
            set
            {
                if (_selectedControllerIndex != value)
                {
                    _selectedControllerIndex = value;
                    OnPropertyChanged(nameof(SelectedControllerIndex));
                }
            }
        }

        /// <summary>
        /// Dictionary mapping controller names to their activation status
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, bool> ControllerVendorName
        {
            get { return _controllerVendorName; }
            set
            {
                // Compares by reference, so adding or changing entries in the existing dictionary
                // raises no event. Only assigning a different dictionary does.
                if (_controllerVendorName != value)
                {
                    _controllerVendorName = value;
                    OnPropertyChanged(nameof(ControllerVendorName));
                }
            }
        }

        /// <summary>
        /// Gets the controller list as an array of names
        /// </summary>
        [JsonIgnore]
        public List<string> ControllerListArray => _controllerVendorName.Keys.ToList();

        /// <summary>
        /// Checks if any controller is currently connected
        /// </summary>
        [JsonIgnore]
        public bool HasAnyControllerConnected => _isControllerConnectedDLT;
                
        /// <summary>
        /// Checks if simulation is allowed (for development/testing)
        /// Always returns false unless SIMULATE_CONTROLLER_CONNECTION is enabled
        /// For production use, check IsControllerConnectedDLT instead
        /// </summary>
        [JsonIgnore]
        public bool IsSimulationEnabled
        {
            get
            {
                return SIMULATE_CONTROLLER_CONNECTION;
            }
        }

        /// <summary>
        /// Gets the random preferred TGT ear for a trial (0 = Left, 1 = Right)
        /// </summary>
        public PreferredTGTEar GetRandomPreferredTGTEar()
        {
            // When the setting is Random, Next(2) picks Left or Right with equal chance on each
            // call. Otherwise the stored choice is returned unchanged.
            if (_preferredTGTEar == PreferredTGTEar.Random)
            {
                var random = new Random();
                return random.Next(2) == 0 ? PreferredTGTEar.Left : PreferredTGTEar.Right;
            }
            return _preferredTGTEar;
        }

        /// <summary>
        /// Gets voice rate as a string for display
        /// </summary>
        public string GetVoiceRateString()
        {
            // Uses the same thresholds as the VoiceRate setter, so the label matches the step the
            // setter would snap to.
            if (_voiceRate <= 0.1) return "0.1s";
            if (_voiceRate <= 0.25) return "0.25s";
            if (_voiceRate <= 0.5) return "0.5s";
            if (_voiceRate <= 1.0) return "1.0s";
            return "2.0s";
        }

        /// <summary>
        /// Formats time in seconds to MM:SS string
        /// </summary>
        public static string FormatTimeString(int totalSeconds)
        {
            // For example, 125 seconds gives 2 minutes and 5 seconds, shown as "02:05" through the
            // two-digit D2 format.
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            return $"{minutes:D2}:{seconds:D2}";
        }

        /// <summary>
        /// Sets mock controller data for testing
        /// </summary>
        private void SetupMockControllerData()
        {
            // Writes the fields directly instead of using the properties, so neither
            // ControllerVendorName nor SelectedControllerIndex raises a change event here.
            _controllerVendorName.Clear();
            _controllerVendorName["Dev Simulator - Xbox Controller"] = true;
            _controllerVendorName["Dev Simulator - PlayStation Controller"] = true;
            _controllerVendorName["Dev Simulator - Generic Gamepad"] = true;
            _selectedControllerIndex = 0;
        }

        /// <summary>
        /// Re-reads persisted settings from disk. Resets the training mode to
        /// Practice before loading.
        /// </summary>
        public void ReloadFromDisk()
        {
            // If the file is missing or fails to load, the mode ends up as practice while the
            // other settings keep their current values. This reload also raises no
            // PropertyChanged, so bound views are not told about the new values.
            _trainingMode = PracticeTrainingModeValue;
            LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                // When the file is missing, the field initializers stay in effect; a first run,
                // for example, gets 240 seconds and a voice rate of 2.0.
                if (File.Exists(_settingsFilePath))
                {
                    string json = File.ReadAllText(_settingsFilePath);
                    // Settings that are missing from the JSON take the data class defaults, such
                    // as 0 and false, rather than this class's field initializers. TrainingMode is
                    // the exception, because it defaults to practice.
                    var data = JsonSerializer.Deserialize<DLTSettingsData>(json);
                    if (data != null)
                    {
                        // These assignments bypass the setters, so file values are not clamped or
                        // snapped, nothing is saved back, and no change events fire.
                        _timeForGame = data.TimeForGame;
                        _voiceRate = data.VoiceRate;
                        _isSlowSpeed = data.IsSlowSpeed;
                        _displayDRTScore = data.DisplayDRTScore;
                        _displayDesiredTGTEar = data.DisplayDesiredTGTEar;
                        _preferredTGTEar = data.PreferredTGTEar;
                        _isDLTSoundOn = data.IsDLTSoundOn;
                        _minPassingScore = data.MinPassingScore;
                        // Passing the value through the normalizer gives a null or unknown mode
                        // from the file the same "full" or practice result that the setter
                        // produces.
                        _trainingMode = NormalizeTrainingMode(data.TrainingMode);
                    }
                }
            }
            catch (Exception)
            {
                // Use defaults if load fails
            }
        }

        private static string NormalizeTrainingMode(string value)
            => string.Equals(value, "full", StringComparison.OrdinalIgnoreCase)
                ? "full"
                : PracticeTrainingModeValue;

        private void SaveSettings()
        {
            if (SuppressSave)
                return;

            try
            {
                // Only the fields copied into this snapshot reach the file, so the JsonIgnore
                // attributes on this class have no effect on what is saved.
                var data = new DLTSettingsData
                {
                    TimeForGame = _timeForGame,
                    VoiceRate = _voiceRate,
                    IsSlowSpeed = _isSlowSpeed,
                    DisplayDRTScore = _displayDRTScore,
                    DisplayDesiredTGTEar = _displayDesiredTGTEar,
                    PreferredTGTEar = _preferredTGTEar,
                    IsDLTSoundOn = _isDLTSoundOn,
                    MinPassingScore = _minPassingScore,
                    TrainingMode = _trainingMode
                };

                // System.Text.Json writes the PreferredTGTEar enum as its number by default,
                // because no string converter is configured.
                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // Creating the folder first lets the first save succeed on a fresh profile. Any
                // exception here or in the write is swallowed, so a failed save leaves the old
                // file as it was.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath));
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
                // Silently fail if save fails
            }
        }

        /// <summary>
        /// This is the shape of the saved JSON document. Adding a saved setting means adding it
        /// here and to both the copy in LoadSettings and the copy in SaveSettings.
        /// </summary>
        private class DLTSettingsData
        {
            public int TimeForGame { get; set; }
            public double VoiceRate { get; set; }
            public bool IsSlowSpeed { get; set; }
            public bool DisplayDRTScore { get; set; }
            public bool DisplayDesiredTGTEar { get; set; }
            public PreferredTGTEar PreferredTGTEar { get; set; }
            public bool IsDLTSoundOn { get; set; }
            public int MinPassingScore { get; set; }
            public string TrainingMode { get; set; } = PracticeTrainingModeValue;
        }

        private static readonly object _lock = new object();
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed. Every call in
        /// this class passes nameof explicitly, though.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

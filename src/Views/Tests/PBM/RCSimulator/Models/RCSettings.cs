using System;
using System.IO;
using System.Text.Json;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Models;

/// <summary>
/// Singleton instance for RC simulator settings
/// </summary>
public class RCSettings
{
    /// <summary>
    /// Lazy creation builds the instance, and so reads the settings file, on first access only.
    /// </summary>
    private static readonly Lazy<RCSettings> _instance = new(() => new RCSettings());
    public static RCSettings Instance => _instance.Value;

    private const int MIN_TIME_SECONDS = 90; // 1:30
    private const int MAX_TIME_SECONDS = 600; // 10:00
    private const int TIME_INCREMENT = 30; // 30 seconds

    private readonly string _settingsFilePath;

    // Settings
    public RCTrainingMode CurrentTrainingMode { get; set; } = RCTrainingMode.Throttle;
    public int SimulatorTimeSeconds { get; set; } = 300; // Default: 5:00 (300 seconds)
    public bool EmergencyProceduresEnabled { get; set; } = true; // Default: ON
    public bool DLTEnabled { get; set; } = true; // Default: ON
    public bool FlightDirectorEnabled { get; set; } = true; // Default: ON
    public bool DisplayScoreDuringTest { get; set; } = false; // Default: OFF
    public bool DisplayDesiredTGTEar { get; set; } = true; // Default: ON (when DLT enabled)
    public double SoundIntervalSeconds { get; set; } = 2.0; // Default: 2.0s
    public RCPreferredTargetEar PreferredTargetEar { get; set; } = RCPreferredTargetEar.Random; // Default: Random
    public string PreferredNonControllerInput { get; set; } = "Keyboard"; // Default: Keyboard
    public string GameInputMethod { get; set; } = "Keyboard";

    /// <summary>
    /// Not written by SaveSettings or read by LoadSettings, so it resets to 4 on every start.
    /// </summary>
    public int ActiveFullRunBlockCount { get; set; } = 4;

    // Session catalog for Menu 2 training modes (Combo / Throttle / Joystick / Three Sections).
    public string MenuSessionMode
    {
        get => _menuSessionMode;
        set
        {
            // Anything that is not "rcFull" in any letter case becomes "practice", so unknown
            // stored values fall back to practice mode.
            string normalized = string.Equals(value, "rcFull", StringComparison.OrdinalIgnoreCase)
                ? "rcFull"
                : "practice";

            // Saves only on a real change, so assigning the same mode does not write the file.
            if (!string.Equals(_menuSessionMode, normalized, StringComparison.Ordinal))
            {
                _menuSessionMode = normalized;
                SaveSettings();
            }
        }
    }

    private string _menuSessionMode = "practice";

    public bool IsFullTrainingMode =>
        string.Equals(_menuSessionMode, "rcFull", StringComparison.OrdinalIgnoreCase);

    /// <summary>Stored practice training mode; null when the menu is on full session mode.</summary>
    public RCTrainingMode? PracticeTrainingModeForMenu =>
        IsFullTrainingMode ? null : CurrentTrainingMode;

    public void CycleMenuSessionMode()
    {
        // The setter normalizes and persists, so the toggle is saved at once.
        MenuSessionMode = IsFullTrainingMode ? "practice" : "rcFull";
    }

    public string GetMenuSessionModeImageAsset()
    {
        string file = IsFullTrainingMode
            ? "dlt_menu_scene_mode_full_image.png"
            : "dlt_menu_scene_mode_practice_image.png";
        return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/" + file;
    }
    public int MinPassingScoreCombo { get; set; } = 30;
    public int MinPassingScoreThrottle { get; set; } = 70;
    public int MinPassingScoreJoystick { get; set; } = 60;

    // Target bias ratio limit (mitigates bias in combo tests)
    public int TargetBiasRatioLimit { get; set; } = TIME_INCREMENT;

    // Emergency reaction time thresholds (in seconds)
    public double EmergencyGreenThreshold { get; set; } = 5.0;  // Below this = green
    public double EmergencyOrangeThreshold { get; set; } = 10.0; // Between green and orange = orange, above = red

    // Display state flags
    public bool IsControllerConnected { get; set; } = false;

    // Movement behavior tuning (can be modified in code)
    public RCMovementTuning MovementTuning { get; set; } = new RCMovementTuning();

    private RCSettings()
    {
        // Store settings in a file in the AppData folder
        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _settingsFilePath = Path.Combine(appDataPath, "QuadeLia", "rc_settings.json");

        // Runs in the constructor, so any load failure silently leaves the defaults in place.
        // Saving is held off while loading: the MenuSessionMode setter saves, and a save before
        // the thresholds are read would write their defaults over the stored values.
        SuppressSave = true;
        LoadSettings();
        SuppressSave = false;
    }

    /// <summary>
    /// Cycles through training modes: Throttle → Joystick → Combo → Three Sections → Throttle
    /// </summary>
    public void CycleTrainingMode()
    {
        // An unrecognized stored mode moves on to Combo rather than back to Throttle.
        CurrentTrainingMode = CurrentTrainingMode switch
        {
            RCTrainingMode.Throttle => RCTrainingMode.Joystick,
            RCTrainingMode.Joystick => RCTrainingMode.Combo,
            RCTrainingMode.Combo => RCTrainingMode.ThreeSections,
            RCTrainingMode.ThreeSections => RCTrainingMode.Throttle,
            _ => RCTrainingMode.Combo
        };
        SaveSettings();
    }

    /// <summary>
    /// Gets the current training mode display text for the MainMenu
    /// </summary>
    public string GetTrainingModeDisplayText() => RCTrainingModePersistence.GetMenuDisplayText(CurrentTrainingMode);

    /// <summary>
    /// Gets the current training mode image asset path
    /// </summary>
    public string GetTrainingModeImageAsset() =>
        GetTrainingModeImageAssetForMode(CurrentTrainingMode);

    public string GetTrainingModeImageAssetForMode(RCTrainingMode mode) => mode switch
    {
        RCTrainingMode.Combo => "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Training/rc_menu_scene_training_mode_combo_image.png",
        RCTrainingMode.Joystick => "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Training/rc_menu_scene_training_mode_joystick_image.png",
        RCTrainingMode.Throttle => "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Training/rc_menu_scene_training_mode_throttle_image.png",
        RCTrainingMode.ThreeSections => "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Training/rc_menu_scene_training_mode_three_sections_image.png",
        _ => "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Training/rc_menu_scene_training_mode_combo_image.png"
    };

    /// <summary>
    /// Increases the simulator time by 30 seconds, up to maximum
    /// </summary>
    public void IncreaseSimulatorTime()
    {
        // There is no upper clamp here; it relies on the value being a multiple of 30 from 90, so
        // 600 is never passed. LoadSettings clamps values read from the file.
        if (SimulatorTimeSeconds < MAX_TIME_SECONDS)
        {
            SimulatorTimeSeconds += TIME_INCREMENT;
            SaveSettings();
        }
    }

    private static int ClampSimulatorTimeSeconds(int simulatorTimeSeconds) =>
        Math.Max(MIN_TIME_SECONDS, Math.Min(MAX_TIME_SECONDS, simulatorTimeSeconds));

    /// <summary>
    /// Decreases the simulator time by 30 seconds, down to minimum
    /// </summary>
    public void DecreaseSimulatorTime()
    {
        if (SimulatorTimeSeconds > MIN_TIME_SECONDS)
        {
            // Clamped so that an off-step value such as 100 lands on 90, not 70.
            SimulatorTimeSeconds = Math.Max(MIN_TIME_SECONDS, SimulatorTimeSeconds - TIME_INCREMENT);
            SaveSettings();
        }
    }

    /// <summary>
    /// Gets the current timer display text in MM:SS format
    /// </summary>
    public string GetTimerDisplayText()
    {
        int minutes = SimulatorTimeSeconds / 60;
        int seconds = SimulatorTimeSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// Toggles the Emergency Procedures setting
    /// </summary>
    public void ToggleEmergencyProcedures()
    {
        EmergencyProceduresEnabled = !EmergencyProceduresEnabled;
        SaveSettings();
    }

    /// <summary>
    /// Toggles the DLT setting
    /// </summary>
    public void ToggleDLT()
    {
        DLTEnabled = !DLTEnabled;
        SaveSettings();
    }

    /// <summary>
    /// Toggles the Flight Director setting
    /// </summary>
    public void ToggleFlightDirector()
    {
        FlightDirectorEnabled = !FlightDirectorEnabled;
        SaveSettings();
    }

    /// <summary>
    /// Cycles sound interval through: 2.0s → 1.0s → 0.5s → 0.25s → 0.1s → 2.0s
    /// </summary>
    public void CycleSoundInterval()
    {
        // Each branch takes any value at or above its threshold, so an odd stored value such as
        // 0.7 moves on to 0.5. Anything under 0.25 wraps back to 2.0.
        if (SoundIntervalSeconds >= 2.0) SoundIntervalSeconds = 1.0;
        else if (SoundIntervalSeconds >= 1.0) SoundIntervalSeconds = 0.5;
        else if (SoundIntervalSeconds >= 0.5) SoundIntervalSeconds = 0.25;
        else if (SoundIntervalSeconds >= 0.25) SoundIntervalSeconds = 0.1;
        else SoundIntervalSeconds = 2.0; // loops back at 0.1

        SaveSettings();
    }

    /// <summary>
    /// Toggles the Display Score During Test setting
    /// </summary>
    public void ToggleDisplayScoreDuringTest()
    {
        DisplayScoreDuringTest = !DisplayScoreDuringTest;
        SaveSettings();
    }

    /// <summary>
    /// Toggles the Display Desired TGT Ear setting
    /// </summary>
    public void ToggleDisplayDesiredTGTEar()
    {
        DisplayDesiredTGTEar = !DisplayDesiredTGTEar;
        SaveSettings();
    }

    /// <summary>
    /// Cycles preferred target ear: Random → Left → Right → Random
    /// </summary>
    public void CyclePreferredTargetEar()
    {
        PreferredTargetEar = PreferredTargetEar switch
        {
            RCPreferredTargetEar.Random => RCPreferredTargetEar.Left,
            RCPreferredTargetEar.Left => RCPreferredTargetEar.Right,
            RCPreferredTargetEar.Right => RCPreferredTargetEar.Random,
            _ => RCPreferredTargetEar.Random
        };
        SaveSettings();
    }

    /// <summary>
    /// Updates the preferred non-controller input device
    /// </summary>
    public void UpdatePreferredNonControllerInput(string inputMethod)
    {
        PreferredNonControllerInput = inputMethod;
        SaveSettings();
    }

    /// <summary>
    /// Gets the sound interval image asset path
    /// </summary>
    public string GetSoundIntervalImageAsset() =>
        GetSoundIntervalImageAssetForValue(SoundIntervalSeconds);

    public string GetSoundIntervalImageAssetForValue(double soundIntervalSeconds)
    {
        // The thresholds are upper bounds, so values between steps take the image of the next
        // larger step; 0.3 shows the 0.5 image.
        if (soundIntervalSeconds <= 0.1) return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_sound_interval_01_image.png";
        if (soundIntervalSeconds <= 0.25) return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_sound_interval_25_image.png";
        if (soundIntervalSeconds <= 0.5) return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_sound_interval_05_image.png";
        if (soundIntervalSeconds <= 1.0) return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_sound_interval_1_image.png";
        return "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_sound_interval_2_image.png";
    }

    /// <summary>
    /// Gets the display score ON/OFF image asset path
    /// </summary>
    public string GetDisplayScoreImageAsset() =>
        GetDisplayScoreImageAssetForValue(DisplayScoreDuringTest);

    public string GetDisplayScoreImageAssetForValue(bool displayScoreDuringTest) =>
        displayScoreDuringTest
            ? "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_display_score_button_on_image.png"
            : "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_display_score_button_off_image.png";

    /// <summary>
    /// Gets the display desired ear ON/OFF image asset path
    /// </summary>
    public string GetDisplayDesiredEarImageAsset() =>
        GetDisplayDesiredEarImageAssetForValue(DisplayDesiredTGTEar);

    public string GetDisplayDesiredEarImageAssetForValue(bool displayDesiredTargetEar) =>
        displayDesiredTargetEar
            ? "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_display_desired_ear_button_on_image.png"
            : "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_display_desired_ear_button_off_image.png";

    /// <summary>
    /// Gets the preferred target ear image asset path
    /// </summary>
    public string GetPreferredTargetEarImageAsset() =>
        GetPreferredTargetEarImageAssetForValue(PreferredTargetEar);

    public string GetPreferredTargetEarImageAssetForValue(RCPreferredTargetEar preferredTargetEar) => preferredTargetEar switch
    {
        RCPreferredTargetEar.Left => "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_prefered_target_left_image.png",
        RCPreferredTargetEar.Right => "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_prefered_target_right_image.png",
        RCPreferredTargetEar.Random => "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_prefered_target_random_image.png",
        _ => "ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/dlt_menu_scene_prefered_target_random_image.png"
    };

    // Display Helpers
    public string GetControllerConnectedImageAsset()
    {
        if (!IsControllerConnected)
        {
            return "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Controllers/rc_simulator_controller_connected_no_button.png";
        }
        else
        {
            return "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/Controllers/rc_simulator_controller_connected_yes_button.png";
        }
    }

    public string GetToggleButtonImageAsset(bool isEnabled)
    {
        if (!isEnabled)
        {
            return "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_off_button.png";
        }
        else
        {
            return "ms-appx:///Assets/PBM Assets/Fighter Rear Cockpit/Menu/UI/rc_simulator_on_button.png";
        }
    }

    /// <summary>
    /// Reloads persisted values from disk <b>without</b> writing settings back.
    /// Used to ignore any unintended in-memory mutations (e.g. pointer moves over
    /// menu buttons that auto-cycle a control) so the user's Cancel choice is
    /// fully honoured.
    /// </summary>
    public void ReloadFromDisk()
    {
        // The previous suppression state is restored afterwards, so a reload inside an already
        // suppressed section does not turn saving back on.
        bool wasSuppressed = SuppressSave;
        SuppressSave = true;
        // Reset first because LoadSettings only assigns MenuSessionMode when the file has a
        // non-blank value; otherwise a stale in-memory mode would survive the reload.
        _menuSessionMode = "practice";
        LoadSettings();
        SuppressSave = wasSuppressed;
    }

    private void LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                string json = File.ReadAllText(_settingsFilePath);
                using JsonDocument document = JsonDocument.Parse(json);
                // The file is parsed twice: once as a document to inspect the raw training mode,
                // and once into RCSettingsData.
                var settings = JsonSerializer.Deserialize<RCSettingsData>(json);
                if (settings != null)
                {
                    // A string training mode goes through the persistence parser; a numeric one,
                    // or one that fails to parse, falls back to the deserialized enum value. An
                    // unparseable string makes Deserialize throw before this point, and the catch
                    // then keeps the defaults.
                    if (document.RootElement.TryGetProperty("CurrentTrainingMode", out JsonElement trainingModeElement) &&
                        trainingModeElement.ValueKind == JsonValueKind.String &&
                        RCTrainingModePersistence.TryParseStoredTrainingMode(trainingModeElement.GetString(), out RCTrainingMode storedTrainingMode))
                    {
                        CurrentTrainingMode = storedTrainingMode;
                    }
                    else
                    {
                        CurrentTrainingMode = settings.CurrentTrainingMode;
                    }

                    // Clamps a hand-edited or out-of-range file value into 90..600.
                    SimulatorTimeSeconds = ClampSimulatorTimeSeconds(settings.SimulatorTimeSeconds);
                    EmergencyProceduresEnabled = settings.EmergencyProceduresEnabled;
                    DLTEnabled = settings.DLTEnabled;
                    FlightDirectorEnabled = settings.FlightDirectorEnabled;
                    DisplayScoreDuringTest = settings.DisplayScoreDuringTest;
                    DisplayDesiredTGTEar = settings.DisplayDesiredTGTEar;
                    // Not validated; any stored interval is used as it stands.
                    SoundIntervalSeconds = settings.SoundIntervalSeconds;
                    PreferredTargetEar = settings.PreferredTargetEar;
                    PreferredNonControllerInput = settings.PreferredNonControllerInput ?? "Keyboard";
                    GameInputMethod = settings.GameInputMethod ?? "Keyboard";
                    MovementTuning = settings.MovementTuning ?? new RCMovementTuning();
                    if (!string.IsNullOrWhiteSpace(settings.MenuSessionMode))
                        MenuSessionMode = settings.MenuSessionMode;

                    // Missing thresholds fall back to their defaults. Combo's 30 comes from
                    // TIME_INCREMENT, which equals the Combo default of 30.
                    MinPassingScoreCombo = settings.MinPassingScoreCombo ?? TIME_INCREMENT;
                    MinPassingScoreThrottle = settings.MinPassingScoreThrottle ?? 70;
                    MinPassingScoreJoystick = settings.MinPassingScoreJoystick ?? 60;
                    TargetBiasRatioLimit = settings.TargetBiasRatioLimit ?? TIME_INCREMENT;
                    EmergencyGreenThreshold = settings.EmergencyGreenThreshold ?? 5.0;
                    EmergencyOrangeThreshold = settings.EmergencyOrangeThreshold ?? 10.0;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Failed to load RC settings: {ex.Message}");
            // Keep default values on error
        }
    }

    /// <summary>When <c>true</c>, <see cref="SaveSettings"/> is a no-op. Used to
    /// prevent incidental in-memory mutations from being persisted.</summary>
    public bool SuppressSave { get; set; } = false;

    private void SaveSettings()
    {
        // With suppression on, every change stays in memory only until ReloadFromDisk or a save
        // made after suppression is cleared.
        if (SuppressSave) return;
        try
        {
            var settings = new RCSettingsData
            {
                CurrentTrainingMode = CurrentTrainingMode,
                SimulatorTimeSeconds = SimulatorTimeSeconds,
                EmergencyProceduresEnabled = EmergencyProceduresEnabled,
                DLTEnabled = DLTEnabled,
                FlightDirectorEnabled = FlightDirectorEnabled,
                DisplayScoreDuringTest = DisplayScoreDuringTest,
                DisplayDesiredTGTEar = DisplayDesiredTGTEar,
                SoundIntervalSeconds = SoundIntervalSeconds,
                PreferredTargetEar = PreferredTargetEar,
                PreferredNonControllerInput = PreferredNonControllerInput,
                GameInputMethod = GameInputMethod,
                MovementTuning = MovementTuning,
                MinPassingScoreCombo = MinPassingScoreCombo,
                MinPassingScoreThrottle = MinPassingScoreThrottle,
                MinPassingScoreJoystick = MinPassingScoreJoystick,
                TargetBiasRatioLimit = TargetBiasRatioLimit,
                EmergencyGreenThreshold = EmergencyGreenThreshold,
                EmergencyOrangeThreshold = EmergencyOrangeThreshold,
                MenuSessionMode = MenuSessionMode
            };

            // The whole file is rewritten on each save; a failed write is only logged, and memory
            // and disk can then differ.
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);

            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Failed to save RC settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Internal class for JSON serialization
    /// </summary>
    private class RCSettingsData
    {
        /// <summary>
        /// Nullable fields let older files that lack a key fall back to defaults in LoadSettings;
        /// non-nullable ones take the type default (0, false) when missing.
        /// </summary>
        public RCTrainingMode CurrentTrainingMode { get; set; }
        public int SimulatorTimeSeconds { get; set; }
        public bool EmergencyProceduresEnabled { get; set; }
        public bool DLTEnabled { get; set; }
        public bool FlightDirectorEnabled { get; set; }
        public bool DisplayScoreDuringTest { get; set; }
        public bool DisplayDesiredTGTEar { get; set; }
        public double SoundIntervalSeconds { get; set; }
        public RCPreferredTargetEar PreferredTargetEar { get; set; }
        public string? PreferredNonControllerInput { get; set; }
        public string? GameInputMethod { get; set; }
        public RCMovementTuning? MovementTuning { get; set; }
        public int? MinPassingScoreCombo { get; set; }
        public int? MinPassingScoreThrottle { get; set; }
        public int? MinPassingScoreJoystick { get; set; }
        public int? TargetBiasRatioLimit { get; set; }
        public double? EmergencyGreenThreshold { get; set; }
        public double? EmergencyOrangeThreshold { get; set; }
        public string? MenuSessionMode { get; set; }
    }
}

/// <summary>
/// Centralizes tunable constants that govern movement behavior patterns and related effects
/// These can be modified in code to adjust the flight and aircraft movement characteristics
/// </summary>
public class RCMovementTuning
{
    /// <summary>
    /// Main indicator difficulty build rate scale relative to azimuth - 0.0 to 1.0 (higher = faster maximum difficulty build up)
    /// </summary>
    public double MainDifficultyBuildRateScale { get; set; } = 0.7;

    /// <summary>
    /// Main indicator preferred angle probability (0.0 to 1.0, higher = more frequent selection of preferred angles within the allowed area)
    /// </summary>
    public double MainPreferredAngleProbability { get; set; } = 0.93;

    /// <summary>
    /// Base interval for direction changes (seconds) that gets modified by adaptive difficulty (system adept test taker)
    /// </summary>
    public double MainDirectionChangeBaseInterval { get; set; } = 5.2;

    /// <summary>
    /// Interval variance for natural behavior (seconds)
    /// </summary>
    public double MainDirectionChangeVariance { get; set; } = 2.0;

    /// <summary>
    /// Reverse on change probability (0.0 to 1.0, higher = more likely to reverse direction on a direction change to a new preferred angle within the allowed area)
    /// </summary>
    public double MainReverseOnChangeProbability { get; set; } = 0.15;

    /// <summary>
    /// Flight boundaries repulsion strength scale relative to the azimuth - 0.0 to 1.0 (higher = cannot violate flight boundaries without serious repulsion influence)
    /// Affects main indicator only, since the azimuth can touch both TGT and NME marks occasionally
    /// </summary>
    public double MainBoundaryRepulsionStrengthScale { get; set; } = 0.8;

    /// <summary>
    /// Main indicator repulsion impact during integration stage (scale relative to azimuth's one, 0.0 to 1.0; higher = more impact/weight. this multiplies the BoundaryRepulsionStrengthScale)
    /// Difference happens due to increased main indicator's movement speed relative to azimuth's one (arises from its increased difficulty)
    /// </summary>
    public double MainRepulsionIntegrationScale { get; set; } = 0.8;

    /// <summary>
    /// Enable coordinated reversals feature to ensure synchronized movement patterns and right test design (in case azimuth is at max difficulty)
    /// </summary>
    public bool EnableCoordinatedReversals { get; set; } = true;

    /// <summary>
    /// Percentage of allowed area to keep empty (0.0 to 1.0, higher = more empty space in and near center, so higher chance of reversals
    /// This value makes directions successful probabilistically within an allowed area to stimulate natural fluctation/reversals
    /// This value plays very important role in azimuth indicator's approch to an optimal results increasing the average error in reversals timings, and decreasing probability of reversals
    /// </summary>
    public double CoordinatedReversalPercentage { get; set; } = 0.5;

    /// <summary>
    /// Minimum interval between coordinated reversals (seconds) to ensure natural spacing between reversals sessions
    /// Prevents too frequent reversal checks that would ruin the natural feel
    /// </summary>
    public double MinCoordinatedReversalInterval { get; set; } = 3.0;

    /// <summary>
    /// Flight Director change threshold (trigerring difficulty modification from 10 (hardest) to 1 (easiest)) as percentage
    /// </summary>
    public double FlightDirectorThreshold { get; set; } = 90;

    /// <summary>
    /// Maximum interval between coordinated reversals (seconds) to prevent too rare reversal checks
    /// Since the azimuth indicator is most likely to reverse direction between 1 and 2 secs post main indicator's change
    /// Hence there is no chance any reversal happens post that time window due to azimuth indicator to also reverse within that period
    /// </summary>
    public double MaxCoordinatedReversalInterval { get; set; } = 8.0;

    /// <summary>
    /// Reversal synchronization window (seconds) - sa time window within which the reversing of directions can happen for top difficulty emplyed (azimuth).
    /// Therefore, if the main indicator happn to reverse direction in this window, it will inevitably mean that the azimuth's direction has reversed
    /// On the other hand, main indicator's directions reversals can also occur outside of this window.
    /// </summary>
    public double ReversalSynchronizationWindow { get; set; } = 0.5;

    public FlightDirectorInversionMode FlightDirectorInversion { get; set; } =
        FlightDirectorInversionMode.AlwaysInvert; // AlwaysInvert recommended

    /// <summary>
    /// If the movement indicators for any reason can not get out of the repulsion zone
    /// (bias left or right) even to a proper direction for some reasons:
    /// - Set this boolean to true (default).
    /// - Read the history of inversions in logs (must occur >= 100 times)
    /// - Then flip the boolean to false and read the history again
    /// - Then compare the most frequent inversion for the previous and the next runs
    /// - If the previous run had more inversions than the new one, consider flipping the boolean - otherwise, do not make any changes.
    /// </summary>
    public bool EnableReversalDebugLogging { get; set; } = false;
}

public static class RcSyncOriginPolicy
{
    public const string Windows = "Windows";
    public const string Unstamped = "unstamped";

    /// <summary>
    /// Without sync metadata, or with a blank platform, a record is stamped "unstamped"; otherwise
    /// the platform is trimmed but its letter case is kept.
    /// </summary>
    public static string FromCloud(bool hasSyncMetadata, string? sourcePlatform)
    {
        if (!hasSyncMetadata)
        {
            return Unstamped;
        }

        string normalized = (sourcePlatform ?? string.Empty).Trim();
        return normalized.Length > 0 ? normalized : Unstamped;
    }

    /// <summary>
    /// Blank origins count as local, so "unstamped" does not count and is owned elsewhere.
    /// </summary>
    public static bool IsOwnedHere(string? origin) =>
        string.IsNullOrWhiteSpace(origin)
        || string.Equals(origin.Trim(), Windows, StringComparison.OrdinalIgnoreCase);
}

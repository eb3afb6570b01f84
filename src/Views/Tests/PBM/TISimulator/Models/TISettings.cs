/*
 * Holds the simulator preferences in one process-wide instance, loaded lazily from WinRT
 * LocalSettings or, when that is unavailable, from a JSON file under the user's ApplicationData
 * folder. Every property getter and setter calls EnsureSettingsLoaded first, and most setters then
 * persist every field through SaveSettings. Training mode is written through SaveTrainingModeOnly
 * instead. The Active* members mix the stored values with the training mode. Full mode forces the
 * compass row on, turns off learning mode, the orientation box, test mode and rapid load, and uses
 * a 30-second limit. SuppressSave stops both save paths while cloud-restored values are applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Windows.Storage;
using QuadeLia.Models;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models;

/// <summary>
/// Persistent settings for the Training TI Simulator
/// </summary>
public class TISettings
{
    /// <summary>
    /// Created on first access to Instance; the only assignment is there, so once set it is never
    /// replaced.
    /// </summary>
    private static TISettings? _instance = null;
    /// <summary>
    /// Guards only the creation of the instance, not reads or writes of the settings.
    /// </summary>
    private static readonly object _lock = new object();

    /// <summary>
    /// Suppresses writes when syncing cloud-restored settings (avoids upload echo loops).
    /// </summary>
    public bool SuppressSave { get; set; }

    /// <summary>
    /// Creation happens inside the lock so that two first callers on different threads still share
    /// one object. The constructor does no I/O, so storage is first touched by the first property
    /// access.
    /// </summary>
    public static TISettings Instance
    {
        get
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new TISettings();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// These initial values are the defaults used when storage has no entry; ResetToDefaults
    /// assigns the same values.
    /// </summary>
    private int _totalTestQuestions = 20;
    private bool _isMapOrientationDisplayed = true;
    private bool _isLearningModeEnabled = false;
    private bool _isCompassRowDisplayed = false;
    private bool _isRapidLoadEnabled = false;
    private bool _isTestModeEnabled = false;
    private bool _settingsLoaded = false;
    private TIDirection _testModeDirection = TIDirection.E;
    private string _trainingMode = TISettings.PracticeTrainingModeValue;
    /// <summary>On-disk fallback when WinRT ApplicationData is unavailable (e.g. MonoGame host).</summary>
    private readonly string _settingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvveRa",
        "ti_settings.json");

    /// <summary>
    /// Private so that Instance is the only way to obtain settings.
    /// </summary>
    private TISettings()
    {
    }
    
    /// <summary>Practice training: pass at 80%.</summary>
    public const string PracticeTrainingModeValue = "practice";
    /// <summary>
    /// Used as 0.80 × 100 = 80 percent by TIGameResults.Passed and by the cloud payload's
    /// passThreshold.
    /// </summary>
    public const double MinimumPassingScore = 0.80;
    
    /// <summary>
    /// Default for rapid loading.
    /// When enabled: Loads only the first <see cref="RapidLoadMapCount"/> map sets per run for fast testing.
    /// When disabled: Loads all available map sets.
    /// </summary>
    public const bool DefaultRapidLoadEnabled = false;
    /// <summary>
    /// The setters load before assigning so that stored values of the other fields are in memory
    /// before SaveSettings writes all of them back.
    /// </summary>
    public bool IsRapidLoadEnabled
    {
        get
        {
            EnsureSettingsLoaded();
            return _isRapidLoadEnabled;
        }
        set
        {
            EnsureSettingsLoaded();
            // Saved even when the value is unchanged.
            _isRapidLoadEnabled = value;
            SaveSettings();
        }
    }
    
    /// <summary>
    /// Number of map sets to load when rapid loading is enabled.
    /// </summary>
    public const int RapidLoadMapCount = 2;
    
    /// <summary>
    /// Default for test mode.
    /// When enabled: All maps use <see cref="DefaultTestModeDirection"/>.
    /// When disabled: Normal operation with user-selected direction.
    /// </summary>
    public const bool DefaultTestModeEnabled = false;
    /// <summary>
    /// Reads and writes follow the same load-then-save pattern as IsRapidLoadEnabled.
    /// </summary>
    public bool IsTestModeEnabled
    {
        get
        {
            EnsureSettingsLoaded();
            return _isTestModeEnabled;
        }
        set
        {
            EnsureSettingsLoaded();
            _isTestModeEnabled = value;
            SaveSettings();
        }
    }
    
    /// <summary>
    /// Direction used for all maps while test mode is enabled.
    /// </summary>
    public const TIDirection DefaultTestModeDirection = TIDirection.ESE;
    
    /// <summary>
    /// Persisted direction used when test mode is not active.
    /// </summary>
    public TIDirection TestModeDirection
    {
        // Returns the stored direction whether or not test mode is on; ActiveTestModeDirection is
        // what picks between this value and the constant.
        get
        {
            EnsureSettingsLoaded();
            return _testModeDirection;
        }
        set
        {
            EnsureSettingsLoaded();
            // Same effect as SetTestModeDirection.
            _testModeDirection = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// Persisted training mode: "practice" or "full".
    /// </summary>
    public string TrainingMode
    {
        get
        {
            EnsureSettingsLoaded();
            return _trainingMode;
        }
        // Any value other than "full" in any case, including null or misspellings, is stored as
        // "practice". For example, "FULL" becomes "full".
        set
        {
            EnsureSettingsLoaded();
            var normalized = string.Equals(value, "full", StringComparison.OrdinalIgnoreCase)
                ? "full"
                : PracticeTrainingModeValue;
            // Writes only when the normalized value actually changes, and then only the
            // training-mode entry.
            if (!string.Equals(_trainingMode, normalized, StringComparison.Ordinal))
            {
                _trainingMode = normalized;
                SaveTrainingModeOnly();
            }
        }
    }

    /// <summary>
    /// Compares case-insensitively, though the setter and loaders only ever store the lower-case
    /// form.
    /// </summary>
    public bool IsFullTrainingMode
    {
        get
        {
            EnsureSettingsLoaded();
            return string.Equals(_trainingMode, "full", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Goes through the TrainingMode setter, so each toggle is persisted.
    /// </summary>
    public void CycleTrainingMode()
    {
        TrainingMode = IsFullTrainingMode ? PracticeTrainingModeValue : "full";
    }

    // MARK: - Full mode runtime wiring

    public int ActiveTotalTestQuestions =>
        IsFullTrainingMode
            ? FullAstbQaOverrides.QuestionSimulatorQuestions(20)
            : TotalTestQuestions;

    /// <summary>
    /// Full mode always hides learning mode, whatever the stored flag says.
    /// </summary>
    public bool ActiveIsLearningModeEnabled => !IsFullTrainingMode && IsLearningModeEnabled;

    /// <summary>
    /// Full mode always hides the orientation box, whatever the stored flag says.
    /// </summary>
    public bool ActiveIsMapOrientationDisplayed => !IsFullTrainingMode && IsMapOrientationDisplayed;

    /// <summary>
    /// The compass row is forced on in full mode and otherwise follows the stored flag.
    /// </summary>
    public bool ActiveIsCompassRowDisplayed => IsFullTrainingMode || IsCompassRowDisplayed;

    /// <summary>
    /// Practice mode uses TIColors.QuestionTimeLimit, which is 35 seconds.
    /// </summary>
    public float ActiveQuestionTimeLimitSeconds =>
        IsFullTrainingMode
            ? 30f
            : TIColors.QuestionTimeLimit;

    /// <summary>
    /// Static, so it reads through Instance; test mode is ignored while full mode is active.
    /// </summary>
    public static bool ActiveShouldUseTestMode =>
        ShouldUseTestMode && !Instance.IsFullTrainingMode;

    /// <summary>
    /// Rapid load is likewise ignored while full mode is active.
    /// </summary>
    public static bool ActiveShouldUseRapidLoad =>
        ShouldUseRapidLoad && !Instance.IsFullTrainingMode;

    /// <summary>Menu image asset for training mode (practice vs full).</summary>
    public string GetTrainingModeImageAsset()
    {
        // Only the file name depends on the mode; the folder in the URI is shared.
        var file = IsFullTrainingMode ? "dlt_menu_scene_mode_full_image.png" : "dlt_menu_scene_mode_practice_image.png";
        return $"ms-appx:///Assets/PBM Assets/DLT Simulator/Menu/Settings/{file}";
    }
    
    /// <summary>
    /// Whether rapid loading should be used (reads the persisted setting).
    /// </summary>
    public static bool ShouldUseRapidLoad
    {
        get
        {
            // Gives the raw stored flag with no regard to training mode; ActiveShouldUseRapidLoad
            // adds the full-mode check.
            return Instance.IsRapidLoadEnabled;
        }
    }
    
    /// <summary>
    /// Determines if test mode should be used (reads the persisted setting).
    /// </summary>
    public static bool ShouldUseTestMode
    {
        get
        {
            // Gives the raw stored flag with no regard to training mode; ActiveShouldUseTestMode
            // adds the full-mode check.
            return Instance.IsTestModeEnabled;
        }
    }
    
    /// <summary>
    /// Gets the active test mode direction.
    /// TEST MODE: Uses <see cref="DefaultTestModeDirection"/> (ESE) when test mode is enabled.
    /// Normal Mode: Uses user-selected direction from settings.
    /// </summary>
    public static TIDirection ActiveTestModeDirection
    {
        // Branches on ShouldUseTestMode rather than ActiveShouldUseTestMode, so the training mode
        // does not change which branch runs.
        get
        {
            if (ShouldUseTestMode)
            {
                var direction = DefaultTestModeDirection; // ESE
                Debug.WriteLine($"[TISettings] ⭐⭐⭐ ActiveTestModeDirection - USING DEFAULT ESE ⭐⭐⭐");
                Debug.WriteLine($"[TISettings]    ShouldUseTestMode = YES → Returning CONSTANT {direction} (0.375)");
                return direction;
            }
            else
            {
                // Use user-selected direction from settings
                var settingsDirection = Instance.TestModeDirection;
                Debug.WriteLine($"[TISettings] ⭐ ActiveTestModeDirection - USING USER-SELECTED");
                Debug.WriteLine($"[TISettings]    ShouldUseTestMode = NO → Returning USER-SELECTED {settingsDirection} (from settings)");
                return settingsDirection;
            }
        }
    }

    /// <summary>
    /// Describes where the active test mode direction comes from.
    /// </summary>
    public static string GetActiveTestModeDirectionSource()
    {
        // Follows the same branch as ActiveTestModeDirection, so the text it returns always names
        // the source that getter would use.
        if (ShouldUseTestMode)
        {
            return $"CONSTANT: {DefaultTestModeDirection} (from DefaultTestModeDirection constant)";
        }
        return $"PERSISTED: {Instance.TestModeDirection} (from saved settings)";
    }
    
    /// <summary>
    /// DEBUG: Log current settings to debug output
    /// </summary>
    public static void DebugLogActiveDirection()
    {
        // Writes only to debug output. Each read goes through the getters, so calling this can
        // trigger the first load.
        var activeDirection = ActiveTestModeDirection;
        var source = GetActiveTestModeDirectionSource();
        Debug.WriteLine($"[TISettings] === ACTIVE TEST MODE DIRECTION ===");
        Debug.WriteLine($"[TISettings] Active Direction: {activeDirection}");
        Debug.WriteLine($"[TISettings] Source: {source}");
        Debug.WriteLine($"[TISettings] ShouldUseRapidLoad: {ShouldUseRapidLoad} (IsRapidLoadEnabled: {Instance.IsRapidLoadEnabled})");
        Debug.WriteLine($"[TISettings] ShouldUseTestMode: {ShouldUseTestMode} (IsTestModeEnabled: {Instance.IsTestModeEnabled})");
        Debug.WriteLine($"[TISettings] User-saved TestModeDirection: {Instance.TestModeDirection}");
    }

    /// <summary>
    /// Number of questions in a test (1-48; values outside the range are ignored).
    /// </summary>
    public int TotalTestQuestions
    {
        get
        {
            EnsureSettingsLoaded();
            return _totalTestQuestions;
        }
        set
        {
            // Values outside 1..48, such as 0 or 49, are dropped without loading or saving, so the
            // previous value stays.
            if (value >= 1 && value <= 48)
            {
                EnsureSettingsLoaded();
                _totalTestQuestions = value;
                SaveSettings();
            }
        }
    }

    /// <summary>
    /// Controls visibility of the map orientation box (default ON).
    /// </summary>
    public bool IsMapOrientationDisplayed
    {
        get
        {
            EnsureSettingsLoaded();
            return _isMapOrientationDisplayed;
        }
        set
        {
            EnsureSettingsLoaded();
            _isMapOrientationDisplayed = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// Learning Mode (default OFF).
    /// </summary>
    public bool IsLearningModeEnabled
    {
        get
        {
            EnsureSettingsLoaded();
            return _isLearningModeEnabled;
        }
        set
        {
            EnsureSettingsLoaded();
            _isLearningModeEnabled = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// Compass row (response keys): Showing the compass row shown during map (default OFF).
    /// </summary>
    public bool IsCompassRowDisplayed
    {
        get
        {
            EnsureSettingsLoaded();
            return _isCompassRowDisplayed;
        }
        set
        {
            EnsureSettingsLoaded();
            _isCompassRowDisplayed = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// If LoadSettings failed earlier, the flag is still false, so the next property access tries
    /// again.
    /// </summary>
    private void EnsureSettingsLoaded()
    {
        if (!_settingsLoaded)
        {
            LoadSettings();
        }
    }

    /// <summary>
    /// Refresh settings from storage
    /// </summary>
    public void RefreshSettings()
    {
        // Clearing the flag first makes the load run even after an earlier success. Keys missing
        // from storage keep their current in-memory values rather than returning to defaults.
        _settingsLoaded = false;
        LoadSettings();
    }

    /// <summary>
    /// Force reload settings from disk (for debugging)
    /// </summary>
    public void ReloadFromDisk()
    {
        // Training mode is reset first so that a missing stored entry leaves "practice"; the other
        // fields keep their in-memory values when their keys are missing.
        _trainingMode = TISettings.PracticeTrainingModeValue;
        RefreshSettings();
    }

    /// <summary>
    /// Restore normal-mode defaults.
    /// </summary>
    public void ResetToDefaults()
    {
        // Assigns values directly and does not load first, so stored values are overwritten rather
        // than merged.
        _totalTestQuestions = 20;
        _isMapOrientationDisplayed = true;
        _isLearningModeEnabled = false;
        _isCompassRowDisplayed = false;
        _isRapidLoadEnabled = DefaultRapidLoadEnabled;
        _isTestModeEnabled = DefaultTestModeEnabled;
        _testModeDirection = TIDirection.E; // Reset to default normal mode direction
        _trainingMode = TISettings.PracticeTrainingModeValue;
        // Both save paths are needed because SaveSettings does not write the training-mode key to
        // LocalSettings. Both are skipped when SuppressSave is set.
        SaveSettings();
        SaveTrainingModeOnly();
        // Marked as loaded so the next getter does not reload from storage and replace the
        // defaults just assigned.
        _settingsLoaded = true;
    }
    
    /// <summary>
    /// Force rapid load setting to defaults (defaults to false for full loading).
    /// Used to ensure proper default state during debugging.
    /// </summary>
    public void ForceRapidLoadDefault()
    {
        // Loads first so the other fields keep their stored values when SaveSettings writes
        // everything back.
        EnsureSettingsLoaded();
        _isRapidLoadEnabled = false;
        SaveSettings();
        // Set even if the earlier load failed, so no later access reloads.
        _settingsLoaded = true;
        Debug.WriteLine($"[TI DEBUG] Rapid Load FORCED to false (defaults to full map loading)");
    }
    
    /// <summary>
    /// Force test mode setting to defaults (defaults to false for normal operation).
    /// Used to ensure proper default state during debugging.
    /// </summary>
    public void ForceTestModeDefault()
    {
        // Loads first for the same reason as ForceRapidLoadDefault, so only the test-mode flag
        // changes.
        EnsureSettingsLoaded();
        _isTestModeEnabled = false;
        SaveSettings();
        _settingsLoaded = true;
        Debug.WriteLine($"[TI DEBUG] Test Mode FORCED to false (defaults to normal operation)");
    }

    /// <summary>
    /// Clear all stored TI settings from device local storage (requested by user)
    /// </summary>
    public void ClearStoredSettings()
    {
        // The outer try catches failures from deleting the file and from the reset; in those cases
        // only a debug line is written.
        try
        {
            // The inner try keeps a WinRT failure from stopping the file deletion below.
            try
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                localSettings.Values.Remove("TI_TotalTestQuestions");
                localSettings.Values.Remove("TI_IsMapOrientationDisplayed");
                localSettings.Values.Remove("TI_IsLearningModeEnabled");
                localSettings.Values.Remove("TI_IsCompassRowDisplayed");
                localSettings.Values.Remove("TI_IsRapidLoadEnabled");
                localSettings.Values.Remove("TI_IsTestModeEnabled");
                localSettings.Values.Remove("TI_TestModeDirection");
                localSettings.Values.Remove("TI_TrainingMode");
            }
            catch
            {
                // WinRT storage unavailable; remove file-based copy below.
            }

            // The file is removed whether or not the LocalSettings keys could be removed.
            if (File.Exists(_settingsFilePath))
            {
                File.Delete(_settingsFilePath);
            }

            Debug.WriteLine("[TI DEBUG] ✓ All TI settings cleared from storage");
            // ResetToDefaults then writes the default values back to storage, unless SuppressSave
            // is set.
            _settingsLoaded = false;
            ResetToDefaults();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TI DEBUG] ✗ Error clearing TI settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies each stored key only when it is present, so absent keys leave the current field
    /// values unchanged.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            ApplicationDataContainer? localSettings = null;
            try
            {
                // ApplicationData.Current throws when the process has no WinRT app data. In that
                // case the file is loaded instead and the flag is set even if reading the file
                // fails.
                localSettings = ApplicationData.Current.LocalSettings;
            }
            catch
            {
                LoadSettingsFromFile();
                _settingsLoaded = true;
                return;
            }

            if (localSettings.Values.TryGetValue("TI_TotalTestQuestions", out var totalQuestions))
            {
                // The stored value is cast without a range check. A value of the wrong type makes
                // the cast throw and jumps to the catch below.
                _totalTestQuestions = (int)totalQuestions;
            }
            
            if (localSettings.Values.TryGetValue("TI_IsMapOrientationDisplayed", out var mapOrientationDisplayed))
            {
                _isMapOrientationDisplayed = (bool)mapOrientationDisplayed;
            }
            
            if (localSettings.Values.TryGetValue("TI_IsLearningModeEnabled", out var learningModeEnabled))
            {
                _isLearningModeEnabled = (bool)learningModeEnabled;
            }
            
            if (localSettings.Values.TryGetValue("TI_IsCompassRowDisplayed", out var compassRowDisplayed))
            {
                _isCompassRowDisplayed = (bool)compassRowDisplayed;
            }
            
            if (localSettings.Values.TryGetValue("TI_IsRapidLoadEnabled", out var rapidLoadEnabled))
            {
                _isRapidLoadEnabled = (bool)rapidLoadEnabled;
                Debug.WriteLine($"[TI DEBUG] ✓ Rapid Load LOADED from storage: {_isRapidLoadEnabled}");
            }
            else
            {
                Debug.WriteLine($"[TI DEBUG] ⚠️ Rapid Load NOT FOUND in storage - using current value: {_isRapidLoadEnabled}");
            }
            
            if (localSettings.Values.TryGetValue("TI_IsTestModeEnabled", out var testModeEnabled))
            {
                _isTestModeEnabled = (bool)testModeEnabled;
                Debug.WriteLine($"[TI DEBUG] ✓ Test Mode LOADED from storage: {_isTestModeEnabled}");
            }
            else
            {
                Debug.WriteLine($"[TI DEBUG] ⚠️ Test Mode NOT FOUND in storage - using current value: {_isTestModeEnabled}");
            }
            
            if (localSettings.Values.TryGetValue("TI_TestModeDirection", out var testModeDirection))
            {
                // SaveSettings stores the direction as its name string, and Enum.TryParse also
                // accepts a numeric string. An unparseable value keeps the current direction.
                if (Enum.TryParse<TIDirection>(testModeDirection.ToString(), out var direction))
                {
                    _testModeDirection = direction;
                    Debug.WriteLine($"[TI DEBUG] ✓ Test Mode Direction LOADED from storage: {direction}");
                }
                else
                {
                    Debug.WriteLine($"[TI DEBUG] ⚠️ Invalid Test Mode Direction value: {testModeDirection} - using default: {_testModeDirection}");
                }
            }
            else
            {
                Debug.WriteLine($"[TI DEBUG] ⚠️ Test Mode Direction NOT FOUND in storage - using default: {_testModeDirection}");
            }

            if (localSettings.Values.TryGetValue("TI_TrainingMode", out var trainingMode))
            {
                // Stored text goes through the same normalization as the setter, so anything other
                // than "full" loads as "practice".
                _trainingMode = NormalizeTrainingMode(trainingMode?.ToString());
                Debug.WriteLine($"[TI DEBUG] ✓ Training Mode LOADED from storage: {_trainingMode}");
            }
            else
            {
                Debug.WriteLine($"[TI DEBUG] ⚠️ Training Mode NOT FOUND in storage - using current value: {_trainingMode}");
            }
            
            // Only reached when every present key was read without error.
            _settingsLoaded = true;
        }
        catch
        {
            // Fields assigned before the failing key keep their new values. The flag stays false,
            // so the next access loads again.
            _settingsLoaded = false;
        }
    }

    /// <summary>
    /// Shares its rule with the TrainingMode setter: only a case-insensitive "full" survives, and
    /// everything else becomes "practice".
    /// </summary>
    private static string NormalizeTrainingMode(string? value) =>
        string.Equals(value, "full", StringComparison.OrdinalIgnoreCase)
            ? "full"
            : PracticeTrainingModeValue;

    private void SaveTrainingModeOnly()
    {
        // Lets cloud-restored values be applied through the normal setters without being saved
        // again.
        if (SuppressSave)
        {
            return;
        }

        try
        {
            ApplicationDataContainer? localSettings = null;
            try
            {
                localSettings = ApplicationData.Current.LocalSettings;
            }
            catch
            {
                // The file stores every field in one document, so the fallback rewrites the whole
                // file, not only the training mode.
                SaveSettingsToFile();
                return;
            }

            // This is the only place the LocalSettings path writes the training-mode key.
            localSettings.Values["TI_TrainingMode"] = _trainingMode;
        }
        catch
        {
            SaveSettingsToFile();
        }
    }

    private void SaveSettings()
    {
        // With saves suppressed, changes stay in memory only until the next reload.
        if (SuppressSave)
        {
            return;
        }

        try
        {
            ApplicationDataContainer? localSettings = null;
            try
            {
                localSettings = ApplicationData.Current.LocalSettings;
            }
            catch
            {
                SaveSettingsToFile();
                return;
            }

            // Writes every field except training mode, which SaveTrainingModeOnly handles.
            localSettings.Values["TI_TotalTestQuestions"] = _totalTestQuestions;
            localSettings.Values["TI_IsMapOrientationDisplayed"] = _isMapOrientationDisplayed;
            localSettings.Values["TI_IsLearningModeEnabled"] = _isLearningModeEnabled;
            localSettings.Values["TI_IsCompassRowDisplayed"] = _isCompassRowDisplayed;
            localSettings.Values["TI_IsRapidLoadEnabled"] = _isRapidLoadEnabled;
            localSettings.Values["TI_IsTestModeEnabled"] = _isTestModeEnabled;
            // Stored as the enum name, which LoadSettings parses back with Enum.TryParse.
            localSettings.Values["TI_TestModeDirection"] = _testModeDirection.ToString();
            // Setting the flag after a save means a later getter will not reload and overwrite
            // values that were just saved.
            _settingsLoaded = true;
        }
        catch
        {
            // Any failure while writing LocalSettings falls back to the file.
            SaveSettingsToFile();
        }
    }
    
    /// <summary>
    /// Cycles the TEST MODE direction to the next value in sequence.
    /// </summary>
    public void CycleTestModeDirection()
    {
        EnsureSettingsLoaded();
        // Enum.GetValues returns the members sorted by underlying value, and the modulo wraps the
        // last back to the first.
        var directions = Enum.GetValues<TIDirection>();
        // A value that is not a defined member gives -1 here, so the next index is 0 and the cycle
        // restarts at the first member.
        var currentIndex = Array.IndexOf(directions, _testModeDirection);
        var nextIndex = (currentIndex + 1) % directions.Length;
        _testModeDirection = directions[nextIndex];
        SaveSettings();
    }
    
    /// <summary>
    /// Sets the TEST MODE direction to a specific value.
    /// </summary>
    public void SetTestModeDirection(TIDirection direction)
    {
        // Loads first so SaveSettings does not overwrite stored fields with in-memory defaults.
        EnsureSettingsLoaded();
        _testModeDirection = direction;
        SaveSettings();
    }
    
    
    #region File-based storage (fallback when WinRT storage is unavailable)
    
    /// <summary>
    /// DTO class for TI settings JSON serialization.
    /// Mirrors the settings structure in TISettings class for file-based persistence.
    /// </summary>
    private class TISettingsDto
    {
        /// <summary>
        /// Property names become the JSON keys, so renaming one leaves earlier files unreadable for
        /// that field, which then gets the type's default.
        /// </summary>
        public int TotalTestQuestions { get; set; }
        public bool IsMapOrientationDisplayed { get; set; }
        public bool IsLearningModeEnabled { get; set; }
        public bool IsCompassRowDisplayed { get; set; }
        public bool IsRapidLoadEnabled { get; set; }
        public bool IsTestModeEnabled { get; set; }
        /// <summary>
        /// No enum converter is configured in the options used here, so System.Text.Json writes
        /// this as its number.
        /// </summary>
        public TIDirection TestModeDirection { get; set; }
        /// <summary>
        /// Files that lack this key come back as "practice".
        /// </summary>
        public string TrainingMode { get; set; } = TISettings.PracticeTrainingModeValue;
    }
    
    /// <summary>
    /// A missing file or a null deserialization result leaves every field unchanged. Exceptions are
    /// logged and swallowed, and the caller still marks settings as loaded.
    /// </summary>
    private void LoadSettingsFromFile()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                var json = File.ReadAllText(_settingsFilePath);
                // A file whose content is the JSON literal null deserializes to null, which the
                // next check turns into the "empty" branch.
                var settings = System.Text.Json.JsonSerializer.Deserialize<TISettingsDto>(json);
                
                if (settings != null)
                {
                    // Clamped into 1..48. For example, 0 becomes 1 and 60 becomes 48, and a
                    // missing key reads as 0 and so becomes 1.
                    _totalTestQuestions = Math.Max(1, Math.Min(48, settings.TotalTestQuestions));
                    _isMapOrientationDisplayed = settings.IsMapOrientationDisplayed;
                    _isLearningModeEnabled = settings.IsLearningModeEnabled;
                    _isCompassRowDisplayed = settings.IsCompassRowDisplayed;
                    _isRapidLoadEnabled = settings.IsRapidLoadEnabled;
                    Debug.WriteLine($"[TI DEBUG] ✓ Rapid Load LOADED from file: {_isRapidLoadEnabled}");
                    _isTestModeEnabled = settings.IsTestModeEnabled;
                    Debug.WriteLine($"[TI DEBUG] ✓ Test Mode LOADED from file: {_isTestModeEnabled}");
                    _testModeDirection = settings.TestModeDirection;
                    // Normalized on read, so a hand-edited value other than "full" loads as
                    // "practice".
                    _trainingMode = NormalizeTrainingMode(settings.TrainingMode);
                    Debug.WriteLine($"[TI DEBUG] ✓ Settings LOADED from file: {_settingsFilePath}");
                    Debug.WriteLine($"[TI DEBUG] Rapid Load: {_isRapidLoadEnabled}, Test Mode: {_isTestModeEnabled}, Direction: {_testModeDirection}, Questions: {_totalTestQuestions}");
                }
                else
                {
                    Debug.WriteLine($"[TI DEBUG] ⚠️ Settings file is empty - using defaults");
                }
            }
            else
            {
                Debug.WriteLine($"[TI DEBUG] ⚠️ Settings file does not exist: {_settingsFilePath} - using defaults");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TI DEBUG] ✗ Error loading settings file: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike SaveSettings, this writes training mode too, so the file holds the complete settings.
    /// Errors are only logged.
    /// </summary>
    private void SaveSettingsToFile()
    {
        try
        {
            // Creating the folder first keeps the first save on a new machine from failing.
            var directory = Path.GetDirectoryName(_settingsFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory!);
            }
            
            var settings = new TISettingsDto
            {
                TotalTestQuestions = _totalTestQuestions,
                IsMapOrientationDisplayed = _isMapOrientationDisplayed,
                IsLearningModeEnabled = _isLearningModeEnabled,
                IsCompassRowDisplayed = _isCompassRowDisplayed,
                IsRapidLoadEnabled = _isRapidLoadEnabled,
                IsTestModeEnabled = _isTestModeEnabled,
                TestModeDirection = _testModeDirection,
                TrainingMode = _trainingMode
            };
            
            // Null values are left out, and indentation keeps the file readable when edited by
            // hand.
            var json = System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            // Replaces the whole file each time.
            File.WriteAllText(_settingsFilePath, json);
            Debug.WriteLine($"[TI DEBUG] ✓ Settings SAVED to file: {_settingsFilePath}");
            Debug.WriteLine($"[TI DEBUG] Saved - Rapid Load: {_isRapidLoadEnabled}, Test Mode: {_isTestModeEnabled}, Direction: {_testModeDirection}, Questions: {_totalTestQuestions}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TI DEBUG] ✗ Error saving settings file: {ex.Message}");
        }
    }
    
    #endregion

}

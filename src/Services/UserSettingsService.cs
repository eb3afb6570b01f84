using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Windows.Storage;

namespace QuadeLia.Services
{
    /// <summary>
    /// Service for managing lightweight user preferences using Windows.Storage.ApplicationData
    /// Falls back to file-based storage in %AppData%\EvveRa when ApplicationData is not available
    /// (for unpackaged WinUI 3 apps)
    /// </summary>
    public class UserSettingsService
    {
        /// <summary>
        /// These key strings are the stored names in both the system settings store and the JSON
        /// file, so renaming one orphans any value already saved under it. The _v1 suffix lets a
        /// format change move to a new key instead of reading old data.
        /// </summary>
        private const string FLASHCARD_TEXT_SIZE_KEY = "EvveRa_Flashcard_TextSizeSlider_Value_v1";
        private const string GENERAL_TEXT_SIZE_KEY = "EvveRa_General_TextSizeSlider_Value_v1";
        private const string CONTROLLER_MAPPING_WINDOW_WIDTH_KEY = "EvveRa_ControllerMapping_Window_Width_v1";
        private const string CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY = "EvveRa_ControllerMapping_Window_Height_v1";
        private const string BACKGROUND_PRELOADING_ENABLED_KEY = "EvveRa_BackgroundPreloading_Enabled_v1";
        private const string CLOUD_UPDATE_LAST_PROMPT_UTC_KEY = "EvveRa_CloudUpdatePromptUtc_v1";
        private const string CLOUD_UPDATE_SKIPPED_VERSION_KEY = "EvveRa_CloudUpdateSkippedVersion_v1";

        /// <summary>
        /// A slider value of 100 is 100%. Every text-size load clamps to 50–150, so this default
        /// always lies inside that range.
        /// </summary>
        private const double DEFAULT_TEXT_SIZE_SLIDER_VALUE = 100.0; // Maps to 1.0 scale (100%)
        private const bool DEFAULT_BACKGROUND_PRELOADING_ENABLED = true; // Enabled by default

        // Small reusable delays for the intentionally tiny, sleep-based retry loops below.
        private static readonly int[] PersistenceRetryDelaysMs = { 100, 250 };
        /// <summary>
        /// The retry loops sleep only between attempts, indexing PersistenceRetryDelaysMs with
        /// attempt - 1 for attempts 1 and 2. That array must hold at least MaxPersistenceAttempts -
        /// 1 entries. With 3 attempts the worst case waits 100 + 250 = 350 ms, while holding the
        /// file lock.
        /// </summary>
        private const int MaxPersistenceAttempts = 3;

        // File-based settings storage for unpackaged app
        // IMPORTANT: This MUST be static/shared across all instances to prevent data loss
        // when multiple UserSettingsService instances are created
        private static readonly ConcurrentDictionary<string, object> SharedFileSettings = new();
        /// <summary>
        /// Every instance made by the public constructor shares this one lock with
        /// SharedFileSettings, so a save from one instance never interleaves with a load or save
        /// from another.
        /// </summary>
        private static readonly object SharedFileLock = new();
        /// <summary>
        /// This is read and written only under SharedFileLock in the public constructor.
        /// </summary>
        private static bool _sharedSettingsLoaded = false;

        // Instance references to shared storage for consistency
        private readonly ConcurrentDictionary<string, object> _fileBasedSettings;
        /// <summary>
        /// This stays null when the system settings store is available and the public constructor
        /// is used. File methods are reached then only through fallback paths.
        /// </summary>
        private readonly string? _settingsFilePath;
        private readonly bool _isApplicationDataAvailable;
        private readonly object _fileLock;

        // Latched so a persistently failing disk doesn't spam the error reporter on every save.
        private int _persistenceFailureReported;
        private readonly Action<Exception, string>? _persistenceFailureReporter;

        /// <summary>
        /// The public constructor probes the settings store once. If the store is missing, it binds
        /// to the process-wide shared dictionary and file under %AppData%\EvveRa.
        /// </summary>
        public UserSettingsService()
        {
            _isApplicationDataAvailable = CheckApplicationDataAvailable();
            // Even when the settings store is available, the shared dictionary is bound here, so
            // fallback writes from any instance land in the same map.
            _fileBasedSettings = SharedFileSettings;
            _fileLock = SharedFileLock;

            if (!_isApplicationDataAvailable)
            {
                // Use file-based storage for unpackaged apps
                var appDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EvveRa");
                // CreateDirectory does nothing if the folder exists, so calling it on every
                // construction is harmless. If it throws, construction fails, because nothing here
                // catches it.
                Directory.CreateDirectory(appDataFolder);
                _settingsFilePath = Path.Combine(appDataFolder, "user_settings.json");

                // Only load settings once on first initialization to avoid overwriting with stale data
                lock (SharedFileLock)
                {
                    if (!_sharedSettingsLoaded)
                    {
                        // The flag is set before loading, so a load that fails or finds no file is
                        // not retried by later instances; they all see whatever is in memory.
                        // Loading again would replace values another instance has already changed
                        // in memory.
                        _sharedSettingsLoaded = true;
                        // This takes _fileLock, which is SharedFileLock here. Monitor locks are
                        // re-entrant, so nesting inside the lock above does not deadlock.
                        LoadSettingsFromFile();
                    }
                }
            }
        }

        /// <summary>File-based storage at an explicit path with a private dictionary,
        /// reporting persistence failures through the supplied delegate instead of the application
        /// error-reporting service.</summary>
        internal UserSettingsService(string settingsFilePath, Action<Exception, string> persistenceFailureReporter)
        {
            // This constructor always uses the file and never the system settings store.
            _isApplicationDataAvailable = false;
            _settingsFilePath = settingsFilePath;
            _persistenceFailureReporter = persistenceFailureReporter;
            _fileBasedSettings = new ConcurrentDictionary<string, object>();
            _fileLock = new object();

            var settingsDirectory = Path.GetDirectoryName(settingsFilePath);
            // A bare file name has an empty directory part. That case is skipped, and the file is
            // resolved against the current directory.
            if (!string.IsNullOrEmpty(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }

            // Unlike the shared path, this constructor loads on every construction, because its
            // dictionary is private.
            LoadSettingsFromFile();
        }

        /// <summary>
        /// Checks if ApplicationData is available
        /// </summary>
        private bool CheckApplicationDataAvailable()
        {
            try
            {
                // Reading LocalSettings throws when the process has no package identity. That
                // exception is the signal for choosing file storage.
                _ = ApplicationData.Current.LocalSettings;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Load settings from file-based storage (for unpackaged apps)
        /// </summary>
        private void LoadSettingsFromFile()
        {
            // Only existing, readable files change the dictionary. A missing file leaves the
            // in-memory values as they are.
            lock (_fileLock)
            {
                try
                {
                    if (!File.Exists(_settingsFilePath))
                        return;

                    // Transient sharing violations (a writer's tmp file moved over this file a
                    // moment ago) are retried; a genuinely locked file fails this specific load.
                    string? json = null;
                    // Only IOException is retried here. Any other read exception goes to the outer
                    // catch and is reported as "load".
                    for (int attempt = 1; attempt <= MaxPersistenceAttempts; attempt++)
                    {
                        try
                        {
                            json = File.ReadAllText(_settingsFilePath);
                            break;
                        }
                        catch (IOException ioEx)
                        {
                            if (attempt >= MaxPersistenceAttempts)
                            {
                                ReportPersistenceFailure(ioEx, "load_read");
                                return;
                            }
                            // After attempt 1 this sleeps 100 ms; after attempt 2 it sleeps 250
                            // ms. Attempt 3 never sleeps, because it either succeeds or reports.
                            Thread.Sleep(PersistenceRetryDelaysMs[attempt - 1]);
                        }
                    }

                    // Here json is non-null: the loop above either broke after a successful read
                    // or returned.
                    Dictionary<string, JsonElement>? deserializedData;
                    try
                    {
                        // A file containing only the JSON literal null deserializes to null
                        // without throwing. The dictionary is then left untouched instead of
                        // cleared.
                        deserializedData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json!);
                    }
                    catch (Exception jsonEx)
                    {
                        // A corrupt file is observable, not a silent reset of every setting.
                        ReportPersistenceFailure(jsonEx, "load_corrupt_file");
                        // Every setting reverts to its default after this. The report above is the
                        // only trace, and it uses up this instance's one report, so a failure in
                        // the following save goes unreported.
                        _fileBasedSettings.Clear();
                        // This call is made inside the lock; re-entering the same lock is allowed.
                        SaveSettingsToFile(); // replace the corrupt file with the (empty) in-memory state
                        return;
                    }

                    if (deserializedData != null)
                    {
                        // This clears only after a successful parse, so a read or parse failure
                        // never wipes values already in memory.
                        _fileBasedSettings.Clear();
                        // JSON null, array and object values are skipped, so those keys read back
                        // as unset.
                        foreach (var kvp in deserializedData)
                        {
                            // Convert JsonElement to appropriate types
                            if (kvp.Value.ValueKind == JsonValueKind.Number)
                            {
                                // TryGetDouble succeeds for any finite JSON number, so integers
                                // written for the window size come back as double after a reload.
                                // ConvertToInt truncates them back: 1280 is stored, 1280.0 is
                                // reloaded, and 1280 is returned.
                                if (kvp.Value.TryGetDouble(out double doubleVal))
                                    _fileBasedSettings[kvp.Key] = doubleVal;
                                else if (kvp.Value.TryGetInt32(out int intVal))
                                    _fileBasedSettings[kvp.Key] = intVal;
                            }
                            else if (kvp.Value.ValueKind == JsonValueKind.String)
                            {
                                // GetString returns non-null for a String element, so the
                                // null-forgiving operator is sound here.
                                _fileBasedSettings[kvp.Key] = kvp.Value.GetString()!;
                            }
                            else if (kvp.Value.ValueKind == JsonValueKind.True ||
                                     kvp.Value.ValueKind == JsonValueKind.False)
                            {
                                _fileBasedSettings[kvp.Key] = kvp.Value.GetBoolean();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catches failures outside the two inner try blocks, such as File.Exists
                    // or conversion problems, so a load never throws to the constructor.
                    ReportPersistenceFailure(ex, "load");
                }
            }
        }

        /// <summary>
        /// Save settings to file-based storage (for unpackaged apps)
        /// </summary>
        private void SaveSettingsToFile()
        {
            // A fresh snapshot of the whole dictionary is written on every call. Callers mutate
            // the dictionary first, then call this.
            lock (_fileLock)
            {
                // Serialize once, then write to a unique temp file and atomically move it over the
                // real file. A crash/power loss mid-write cannot truncate the live file, and
                // File.Move(true) is a single atomic replace, so the settings file is never missing.
                string json;
                try
                {
                    // Values are written with their runtime types: double, int and bool become
                    // JSON numbers and booleans, and strings become JSON strings.
                    // LoadSettingsFromFile maps those back.
                    json = JsonSerializer.Serialize(_fileBasedSettings, new JsonSerializerOptions { WriteIndented = true });
                }
                catch (Exception ex)
                {
                    ReportPersistenceFailure(ex, "save_prepare");
                    return;
                }

                for (int attempt = 1; attempt <= MaxPersistenceAttempts; attempt++)
                {
                    // Each attempt gets a new random temp name, so a temp file left by a failed
                    // attempt can never block or be mistaken for the next one.
                    var tempPath = _settingsFilePath + "." + Path.GetRandomFileName() + ".tmp";
                    try
                    {
                        // The JSON is serialized once, before the loop, so retries write identical
                        // content.
                        File.WriteAllText(tempPath, json);
                        // This relies on _settingsFilePath being non-null. Only file-mode
                        // construction or fallback paths reach here.
                        File.Move(tempPath, _settingsFilePath!, overwrite: true);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The temp file is removed on every failure, so failed attempts do not
                        // leave .tmp files beside the settings file.
                        TryDeleteFile(tempPath);
                        // Only IOException and UnauthorizedAccessException are retried, and only
                        // before the last attempt. Any other exception, or a failure on attempt 3,
                        // is reported once and then abandoned.
                        if ((ex is IOException || ex is UnauthorizedAccessException) && attempt < MaxPersistenceAttempts)
                        {
                            // Transient contention (e.g. an AV scanner holding the file) — retry.
                            Thread.Sleep(PersistenceRetryDelaysMs[attempt - 1]);
                            continue;
                        }
                        ReportPersistenceFailure(ex, "save");
                        return;
                    }
                }
            }
        }

        /// <summary>Report a persistence failure loudly (test delegate or the app error reporter),
        /// once per instance, never rethrowing into UI callers.</summary>
        private void ReportPersistenceFailure(Exception exception, string stage)
        {
            // Only the first caller sees 0 and proceeds; every later failure on this instance
            // returns silently.
            if (Interlocked.Exchange(ref _persistenceFailureReported, 1) == 1)
                return;

            try
            {
                // When a delegate was supplied, it replaces the app error reporter entirely.
                if (_persistenceFailureReporter != null)
                {
                    _persistenceFailureReporter(exception, stage);
                    return;
                }

                // The returned task is discarded, so the save or load path never waits on
                // reporting. A fault raised later inside that task is not caught here.
                _ = ErrorReportingService.Instance.LogExceptionAsync(exception, "UserSettingsService.PersistenceFailure", new Dictionary<string, object>
                {
                    { "stage", stage },
                    { "settings_path", _settingsFilePath ?? "(packaged)" }
                });
            }
            catch (Exception)
            {
                // Reporting must never become the failure itself.
            }
        }

        /// <summary>
        /// TryDeleteFile is best-effort cleanup: any failure is swallowed, because the write
        /// failure itself is what gets reported.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Load the saved text size slider value for flashcard content. Returns default value (100) if no saved value exists.
        /// </summary>
        /// <returns>The saved slider value (50-150), or default (100) if not found</returns>
        public double LoadFlashcardTextSizeSliderValue()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(FLASHCARD_TEXT_SIZE_KEY, out var value))
                        {
                            // A stored value of an unrecognized type that does not parse stays at
                            // 100 before clamping.
                            double sliderValue = DEFAULT_TEXT_SIZE_SLIDER_VALUE;
                            
                            if (value is double doubleValue)
                                sliderValue = doubleValue;
                            else if (value is float floatValue)
                                sliderValue = floatValue;
                            else if (value is int intValue)
                                sliderValue = intValue;
                            else if (value != null && double.TryParse(value.ToString(), out double parsedValue))
                                sliderValue = parsedValue;

                            // Stored values outside the range are clamped on read: 200 becomes
                            // 150, and 30 becomes 50.
                            return Math.Clamp(sliderValue, 50.0, 150.0);
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                // Use file-based storage
                if (_fileBasedSettings.TryGetValue(FLASHCARD_TEXT_SIZE_KEY, out var fileValue))
                {
                    // ConvertToDouble returns 100 for values it cannot convert.
                    double sliderValue = ConvertToDouble(fileValue);
                    return Math.Clamp(sliderValue, 50.0, 150.0);
                }

                // Return default value if no saved value found
                return DEFAULT_TEXT_SIZE_SLIDER_VALUE;
            }
            catch (Exception)
            {
                // On any error, return the default value
                return DEFAULT_TEXT_SIZE_SLIDER_VALUE;
            }
        }

        /// <summary>
        /// Load the saved text size slider value for general UI. Returns default value (100) if no saved value exists.
        /// </summary>
        /// <returns>The saved slider value (50-150), or default (100) if not found</returns>
        public double LoadGeneralTextSizeSliderValue()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(GENERAL_TEXT_SIZE_KEY, out var value))
                        {
                            double sliderValue = ConvertToDouble(value);
                            return Math.Clamp(sliderValue, 50.0, 150.0);
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                // Use file-based storage
                if (_fileBasedSettings.TryGetValue(GENERAL_TEXT_SIZE_KEY, out var fileValue))
                {
                    double sliderValue = ConvertToDouble(fileValue);
                    return Math.Clamp(sliderValue, 50.0, 150.0);
                }

                // Return default value if no saved value found
                return DEFAULT_TEXT_SIZE_SLIDER_VALUE;
            }
            catch (Exception)
            {
                // On any error, return the default value
                return DEFAULT_TEXT_SIZE_SLIDER_VALUE;
            }
        }

        /// <summary>
        /// Save the text size slider value for flashcard content to user settings storage
        /// </summary>
        /// <param name="sliderValue">The slider value to save (50-150)</param>
        public void SaveFlashcardTextSizeSliderValue(double sliderValue)
        {
            try
            {
                // Clamp value to valid range
                double clampedValue = Math.Clamp(sliderValue, 50.0, 150.0);
                
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[FLASHCARD_TEXT_SIZE_KEY] = clampedValue;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                        _fileBasedSettings[FLASHCARD_TEXT_SIZE_KEY] = clampedValue;
                        SaveSettingsToFile();
                        return;
                    }
                }

                // Use file-based storage
                _fileBasedSettings[FLASHCARD_TEXT_SIZE_KEY] = clampedValue;
                // SaveSettingsToFile reports its own failures and never throws, so the outer catch
                // here guards only against the dictionary write.
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Save the text size slider value for general UI to user settings storage
        /// </summary>
        /// <param name="sliderValue">The slider value to save (50-150)</param>
        public void SaveGeneralTextSizeSliderValue(double sliderValue)
        {
            try
            {
                // Clamp value to valid range
                double clampedValue = Math.Clamp(sliderValue, 50.0, 150.0);
                
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[GENERAL_TEXT_SIZE_KEY] = clampedValue;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                        _fileBasedSettings[GENERAL_TEXT_SIZE_KEY] = clampedValue;
                        SaveSettingsToFile();
                        return;
                    }
                }

                // Use file-based storage
                _fileBasedSettings[GENERAL_TEXT_SIZE_KEY] = clampedValue;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the saved Controller Mapping window width. Returns -1 if no saved value exists.
        /// </summary>
        /// <returns>The saved window width, or -1 if not found</returns>
        public int LoadControllerMappingWindowWidth()
        {
            try
            {
                // Try ApplicationData first (for packaged apps)
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(CONTROLLER_MAPPING_WINDOW_WIDTH_KEY, out var value))
                        {
                            int width = ConvertToInt(value);
                            // Conversion truncates, so 1280.9 becomes 1280; 899.9 becomes 899,
                            // which is rejected.
                            if (width >= 900) // Enforce minimum width
                            {
                                return width;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                // Use file-based storage (for unpackaged apps)
                if (_fileBasedSettings.TryGetValue(CONTROLLER_MAPPING_WINDOW_WIDTH_KEY, out var fileValue))
                {
                    int width = ConvertToInt(fileValue);
                    if (width >= 900) // Enforce minimum width
                    {
                        return width;
                    }
                }

                // Return -1 if no saved value found
                return -1;
            }
            catch (Exception)
            {
                // On any error, return -1
                return -1;
            }
        }

        /// <summary>
        /// Load the saved Controller Mapping window height. Returns -1 if no saved value exists.
        /// </summary>
        /// <returns>The saved window height, or -1 if not found</returns>
        public int LoadControllerMappingWindowHeight()
        {
            try
            {
                // Try ApplicationData first (for packaged apps)
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY, out var value))
                        {
                            int height = ConvertToInt(value);
                            if (height >= 700) // Enforce minimum height
                            {
                                return height;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                // Use file-based storage (for unpackaged apps)
                if (_fileBasedSettings.TryGetValue(CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY, out var fileValue))
                {
                    int height = ConvertToInt(fileValue);
                    if (height >= 700) // Enforce minimum height
                    {
                        return height;
                    }
                }

                // Return -1 if no saved value found
                return -1;
            }
            catch (Exception)
            {
                // On any error, return -1
                return -1;
            }
        }

        /// <summary>
        /// Save the Controller Mapping window size to settings
        /// </summary>
        /// <param name="width">The window width to save</param>
        /// <param name="height">The window height to save</param>
        public void SaveControllerMappingWindowSize(int width, int height)
        {
            try
            {
                // Validate minimum dimensions before saving to prevent tiny windows
                if (width < 900 || height < 700)
                {
                    // Invalid size, don't save
                    return;
                }
                
                // Try ApplicationData first (for packaged apps)
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // Width and height go in as two separate writes. If the second throws, the
                        // store keeps the new width while both values also go to the file.
                        localSettings.Values[CONTROLLER_MAPPING_WINDOW_WIDTH_KEY] = width;
                        localSettings.Values[CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY] = height;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                        SaveToFileFallback(width, height);
                        return;
                    }
                }

                // Use file-based storage (for unpackaged apps)
                SaveToFileFallback(width, height);
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the saved background preloading enabled setting. Returns default value (true) if no saved value exists.
        /// </summary>
        /// <returns>The saved enabled state, or default (true) if not found</returns>
        public bool LoadBackgroundPreloadingEnabled()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(BACKGROUND_PRELOADING_ENABLED_KEY, out var value))
                        {
                            // ConvertToBoolean treats unrecognized types as true, so a malformed
                            // stored value turns preloading on.
                            bool enabled = ConvertToBoolean(value);
                            return enabled;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                // Use file-based storage
                if (_fileBasedSettings.TryGetValue(BACKGROUND_PRELOADING_ENABLED_KEY, out var fileValue))
                {
                    bool enabled = ConvertToBoolean(fileValue);
                    return enabled;
                }

                // Return default value if no saved value found
                return DEFAULT_BACKGROUND_PRELOADING_ENABLED;
            }
            catch (Exception)
            {
                // On any error, return default (enabled)
                return DEFAULT_BACKGROUND_PRELOADING_ENABLED;
            }
        }

        /// <summary>
        /// Save the background preloading enabled setting to user settings storage
        /// </summary>
        /// <param name="enabled">True to enable background preloading, false to disable</param>
        public void SaveBackgroundPreloadingEnabled(bool enabled)
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[BACKGROUND_PRELOADING_ENABLED_KEY] = enabled;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                        _fileBasedSettings[BACKGROUND_PRELOADING_ENABLED_KEY] = enabled;
                        SaveSettingsToFile();
                        return;
                    }
                }

                // Use file-based storage
                _fileBasedSettings[BACKGROUND_PRELOADING_ENABLED_KEY] = enabled;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the timestamp of the last cloud update prompt in UTC.
        /// </summary>
        /// <returns>The saved timestamp, or null if unavailable.</returns>
        public DateTimeOffset? LoadCloudUpdatePromptTimestampUtc()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(CLOUD_UPDATE_LAST_PROMPT_UTC_KEY, out var value))
                        {
                            // An unparseable stored timestamp is treated like a missing one, and
                            // the file dictionary is consulted next.
                            var parsed = ParseDateTimeOffset(value);
                            if (parsed.HasValue)
                            {
                                return parsed.Value;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                if (_fileBasedSettings.TryGetValue(CLOUD_UPDATE_LAST_PROMPT_UTC_KEY, out var fileValue))
                {
                    var parsed = ParseDateTimeOffset(fileValue);
                    if (parsed.HasValue)
                    {
                        return parsed.Value;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Save the latest cloud update prompt timestamp in UTC.
        /// </summary>
        /// <param name="timestamp">Timestamp to persist.</param>
        public void SaveCloudUpdatePromptTimestampUtc(DateTimeOffset timestamp)
        {
            try
            {
                // The "o" format round-trips: after ToUniversalTime the offset is +00:00, and
                // DateTimeOffset.TryParse reads it back exactly.
                var utcTimestamp = timestamp.ToUniversalTime().ToString("o");
                
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // A successful store write leaves any older file copy untouched. The store
                        // value wins on read, because it is checked first.
                        localSettings.Values[CLOUD_UPDATE_LAST_PROMPT_UTC_KEY] = utcTimestamp;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                _fileBasedSettings[CLOUD_UPDATE_LAST_PROMPT_UTC_KEY] = utcTimestamp;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the update version the user elected to skip (hard floor on auto-surfacing).
        /// An empty string means "no version is skipped" — the normal default state.
        /// </summary>
        /// <returns>The skipped version identifier, or an empty string if none is recorded.</returns>
        public string LoadCloudUpdateSkippedVersion()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // An empty string stored here returns empty, which callers treat as "no
                        // version skipped". The file value is not consulted once the key exists.
                        if (localSettings.Values.TryGetValue(CLOUD_UPDATE_SKIPPED_VERSION_KEY, out var value))
                        {
                            return value?.ToString() ?? string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                if (_fileBasedSettings.TryGetValue(CLOUD_UPDATE_SKIPPED_VERSION_KEY, out var fileValue))
                {
                    return fileValue?.ToString() ?? string.Empty;
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Save (or clear, with an empty string) the skipped-update version.
        /// Only a version the user explicitly chose to skip belongs here; normal
        /// successful checks must never write this sentinel.
        /// </summary>
        /// <param name="version">Version identifier to skip, or an empty string to clear.</param>
        public void SaveCloudUpdateSkippedVersion(string? version)
        {
            try
            {
                // Null is normalized to empty, so a null argument clears the skip instead of
                // storing null.
                var value = version ?? string.Empty;

                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[CLOUD_UPDATE_SKIPPED_VERSION_KEY] = value;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                _fileBasedSettings[CLOUD_UPDATE_SKIPPED_VERSION_KEY] = value;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }
        // App update-check configuration: last check time, last shown version and last result.
        private const string APP_UPDATE_LAST_CHECK_TIME_KEY = "EvveRa_AppUpdate_LastCheckTime_v1";
        /// <summary>
        /// These keys share the naming scheme above; ClearAllSettings removes them too.
        /// </summary>
        private const string APP_UPDATE_LAST_SHOWN_VERSION_KEY = "EvveRa_AppUpdate_LastShownVersion_v1";
        private const string APP_UPDATE_LAST_RESULT_KEY = "EvveRa_AppUpdate_LastResult_v1";

        /// <summary>
        /// Load the timestamp of the last successful v2 update check in UTC.
        /// </summary>
        /// <returns>The saved timestamp, or null if unavailable.</returns>
        public DateTimeOffset? LoadAppUpdateLastCheckTime()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        if (localSettings.Values.TryGetValue(APP_UPDATE_LAST_CHECK_TIME_KEY, out var value))
                        {
                            // Parsing follows the same rules as the cloud prompt timestamp,
                            // including the fallthrough to the file when a stored value is
                            // unreadable.
                            var parsed = ParseDateTimeOffset(value);
                            if (parsed.HasValue)
                            {
                                return parsed.Value;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                if (_fileBasedSettings.TryGetValue(APP_UPDATE_LAST_CHECK_TIME_KEY, out var fileValue))
                {
                    var parsed = ParseDateTimeOffset(fileValue);
                    if (parsed.HasValue)
                    {
                        return parsed.Value;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Save the last successful v2 update check timestamp in UTC.
        /// </summary>
        /// <param name="timestamp">Timestamp to persist.</param>
        public void SaveAppUpdateLastCheckTime(DateTimeOffset timestamp)
        {
            try
            {
                // The timestamp is normalized to UTC before formatting, so values saved from
                // different local offsets compare consistently after reload.
                var utcTimestamp = timestamp.ToUniversalTime().ToString("o");

                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[APP_UPDATE_LAST_CHECK_TIME_KEY] = utcTimestamp;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                _fileBasedSettings[APP_UPDATE_LAST_CHECK_TIME_KEY] = utcTimestamp;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the last version the app auto-surfaced a prompt for, so a normally-available
        /// update is never re-prompted across launches while the dismiss window is still open.
        /// An empty string means "never shown".
        /// </summary>
        /// <returns>The last shown version identifier, or an empty string if none is recorded.</returns>
        public string LoadAppUpdateLastShownVersion()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // A present key that holds an empty string returns empty here; the file
                        // dictionary is not checked.
                        if (localSettings.Values.TryGetValue(APP_UPDATE_LAST_SHOWN_VERSION_KEY, out var value))
                        {
                            return value?.ToString() ?? string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                if (_fileBasedSettings.TryGetValue(APP_UPDATE_LAST_SHOWN_VERSION_KEY, out var fileValue))
                {
                    return fileValue?.ToString() ?? string.Empty;
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Save (or clear, with an empty string) the last-shown-version marker.
        /// Only a dismissed automatic prompt belongs here; skips, check results, and
        /// manual retries must never write this marker.
        /// </summary>
        /// <param name="version">Version identifier that was shown, or an empty string to clear.</param>
        public void SaveAppUpdateLastShownVersion(string? version)
        {
            try
            {
                // Null becomes empty, so it reads back as "never shown".
                var value = version ?? string.Empty;

                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[APP_UPDATE_LAST_SHOWN_VERSION_KEY] = value;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                _fileBasedSettings[APP_UPDATE_LAST_SHOWN_VERSION_KEY] = value;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Load the serialized final status decision (v2 contract: verified cache, stale cache, or unavailable).
        /// An empty string means "never recorded".
        /// </summary>
        /// <returns>The serialized result, or an empty string if none is recorded.</returns>
        public string LoadAppUpdateLastResultJson()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // The value is returned as stored; this service does not check that the
                        // text is valid JSON.
                        if (localSettings.Values.TryGetValue(APP_UPDATE_LAST_RESULT_KEY, out var value))
                        {
                            return value?.ToString() ?? string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                if (_fileBasedSettings.TryGetValue(APP_UPDATE_LAST_RESULT_KEY, out var fileValue))
                {
                    return fileValue?.ToString() ?? string.Empty;
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Save the serialized final status decision.
        /// </summary>
        /// <param name="json">Serialized result to persist.</param>
        public void SaveAppUpdateLastResultJson(string? json)
        {
            try
            {
                // Null is stored as empty, which reads back as "never recorded".
                var value = json ?? string.Empty;

                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        localSettings.Values[APP_UPDATE_LAST_RESULT_KEY] = value;
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to file-based storage
                    }
                }

                _fileBasedSettings[APP_UPDATE_LAST_RESULT_KEY] = value;
                SaveSettingsToFile();
            }
            catch (Exception)
            {
                // Silently fail - don't break the app if settings can't be saved
            }
        }

        /// <summary>
        /// Fallback method to save window size using file-based storage
        /// </summary>
        private void SaveToFileFallback(int width, int height)
        {
            // Holding the lock across both assignments and the save keeps another thread's save
            // from writing one new dimension without the other.
            lock (_fileLock)
            {
                _fileBasedSettings[CONTROLLER_MAPPING_WINDOW_WIDTH_KEY] = width;
                _fileBasedSettings[CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY] = height;
                SaveSettingsToFile();
            }
        }

        /// <summary>
        /// Clear all saved settings (resets to defaults on next app launch)
        /// </summary>
        public void ClearAllSettings()
        {
            try
            {
                // Clear ApplicationData if available
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // Only these ten keys are removed; anything else in the store remains.
                        localSettings.Values.Remove(FLASHCARD_TEXT_SIZE_KEY);
                        localSettings.Values.Remove(GENERAL_TEXT_SIZE_KEY);
                        localSettings.Values.Remove(CONTROLLER_MAPPING_WINDOW_WIDTH_KEY);
                        localSettings.Values.Remove(CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY);
                        localSettings.Values.Remove(BACKGROUND_PRELOADING_ENABLED_KEY);
                        localSettings.Values.Remove(CLOUD_UPDATE_LAST_PROMPT_UTC_KEY);
                        localSettings.Values.Remove(CLOUD_UPDATE_SKIPPED_VERSION_KEY);
                        localSettings.Values.Remove(APP_UPDATE_LAST_CHECK_TIME_KEY);
                        localSettings.Values.Remove(APP_UPDATE_LAST_SHOWN_VERSION_KEY);
                        localSettings.Values.Remove(APP_UPDATE_LAST_RESULT_KEY);
                    }
                    catch (Exception)
                    {
                        // Continue to clear file-based storage
                    }
                }

                // Clear file-based storage (only if it has settings - shared storage)
                if (!_isApplicationDataAvailable || _fileBasedSettings.Count > 0)
                {
                    lock (_fileLock)
                    {
                        // In the shared case this empties the dictionary seen by every instance,
                        // not just this one.
                        _fileBasedSettings.Clear();
                        // The file is rewritten as an empty object, so a later load finds no keys
                        // and every getter returns its default.
                        SaveSettingsToFile();
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if clearing fails
            }
        }

        /// <summary>
        /// Get diagnostic information about current settings
        /// </summary>
        public string GetDiagnosticInfo()
        {
            try
            {
                if (_isApplicationDataAvailable)
                {
                    try
                    {
                        var localSettings = ApplicationData.Current.LocalSettings;
                        // ContainsKey and the indexer are separate lookups, so a concurrent
                        // removal between them lands in the outer catch.
                        var flashcardValue = localSettings.Values.ContainsKey(FLASHCARD_TEXT_SIZE_KEY) 
                            ? localSettings.Values[FLASHCARD_TEXT_SIZE_KEY] 
                            : "Not set";
                        var generalValue = localSettings.Values.ContainsKey(GENERAL_TEXT_SIZE_KEY) 
                            ? localSettings.Values[GENERAL_TEXT_SIZE_KEY] 
                            : "Not set";
                        var widthValue = localSettings.Values.ContainsKey(CONTROLLER_MAPPING_WINDOW_WIDTH_KEY) 
                            ? localSettings.Values[CONTROLLER_MAPPING_WINDOW_WIDTH_KEY] 
                            : "Not set";
                        var heightValue = localSettings.Values.ContainsKey(CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY) 
                            ? localSettings.Values[CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY] 
                            : "Not set";
                        var preloadingEnabled = localSettings.Values.ContainsKey(BACKGROUND_PRELOADING_ENABLED_KEY) 
                            ? localSettings.Values[BACKGROUND_PRELOADING_ENABLED_KEY] 
                            : "Default (enabled)";
                        return $"[ApplicationData] Flashcard Text Size: {flashcardValue}; " +
                               $"General Text Size: {generalValue}; " +
                               $"Controller Mapping Window Size: {widthValue}x{heightValue}; " +
                               $"Background Preloading: {preloadingEnabled}";
                    }
                    catch
                    {
                        // Fall through to file-based
                    }
                }

                // File-based diagnostics
                var flashcardFileValue = _fileBasedSettings.ContainsKey(FLASHCARD_TEXT_SIZE_KEY) 
                    ? _fileBasedSettings[FLASHCARD_TEXT_SIZE_KEY] 
                    : "Not set";
                var generalFileValue = _fileBasedSettings.ContainsKey(GENERAL_TEXT_SIZE_KEY) 
                    ? _fileBasedSettings[GENERAL_TEXT_SIZE_KEY] 
                    : "Not set";
                var widthFileValue = _fileBasedSettings.ContainsKey(CONTROLLER_MAPPING_WINDOW_WIDTH_KEY) 
                    ? _fileBasedSettings[CONTROLLER_MAPPING_WINDOW_WIDTH_KEY] 
                    : "Not set";
                var heightFileValue = _fileBasedSettings.ContainsKey(CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY) 
                    ? _fileBasedSettings[CONTROLLER_MAPPING_WINDOW_HEIGHT_KEY] 
                    : "Not set";
                var preloadingFileValue = _fileBasedSettings.ContainsKey(BACKGROUND_PRELOADING_ENABLED_KEY) 
                    ? _fileBasedSettings[BACKGROUND_PRELOADING_ENABLED_KEY] 
                    : "Default (enabled)";
                // This path is shown even when it is null, which happens if a packaged store read
                // failed.
                return $"[File-based at {_settingsFilePath}] Flashcard Text Size: {flashcardFileValue}; " +
                       $"General Text Size: {generalFileValue}; " +
                       $"Controller Mapping Window Size: {widthFileValue}x{heightFileValue}; " +
                       $"Background Preloading: {preloadingFileValue}";
            }
            catch (Exception ex)
            {
                // The outer catch turns any failure into text, so this method never throws to
                // callers.
                return $"Error getting diagnostic info: {ex.Message}";
            }
        }

        /// <summary>
        /// Convert a value to int, handling different types
        /// </summary>
        private int ConvertToInt(object? value)
        {
            if (value is int intVal)
                return intVal;
            // The cast truncates toward zero: 1280.7 becomes 1280 and -0.5 becomes 0.
            if (value is double doubleVal)
                return (int)doubleVal;
            if (value is float floatVal)
                return (int)floatVal;
            // Casting a long discards its high bits, so values outside the int range wrap around.
            if (value is long longVal)
                return (int)longVal;
            // This parses with the current culture. A decimal string such as "1280.5" fails int
            // parsing and yields -1.
            if (value != null && int.TryParse(value.ToString(), out int parsed))
                return parsed;

            return -1; // Default invalid value
        }

        /// <summary>
        /// Convert a value to double, handling different types
        /// </summary>
        private double ConvertToDouble(object? value)
        {
            if (value is double doubleVal)
                return doubleVal;
            if (value is float floatVal)
                return floatVal;
            if (value is int intVal)
                return intVal;
            if (value is long longVal)
                return longVal;
            if (value != null && double.TryParse(value.ToString(), out double parsed))
                return parsed;

            return DEFAULT_TEXT_SIZE_SLIDER_VALUE;
        }

        /// <summary>
        /// Convert a value to boolean, handling different types
        /// </summary>
        private bool ConvertToBoolean(object? value)
        {
            // A bool value is the normal case, for both the store and the reloaded file.
            if (value is bool boolVal)
                return boolVal;

            if (value is string stringVal)
            {
                // Try to parse as boolean string (case-insensitive)
                if (bool.TryParse(stringVal, out bool boolResult))
                    return boolResult;

                // Also handle "true", numeric "1" and "enabled" strings
                return stringVal.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       stringVal.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                       stringVal.Equals("enabled", StringComparison.OrdinalIgnoreCase);
            }

            // Integer 0 is false and every other integer is true.
            if (value is int intVal)
                return intVal != 0;

            // Anything with magnitude up to 0.001 counts as false: 0.0005 is false and 0.01 is
            // true.
            if (value is double doubleVal)
                return Math.Abs(doubleVal) > 0.001; // Treat non-zero values as true

            // Default to enabled if conversion fails
            return true;
        }

        /// <summary>
        /// Parse a value into a <see cref="DateTimeOffset"/>, handling multiple source formats.
        /// </summary>
        /// <param name="value">Raw stored value from settings storage.</param>
        /// <returns>Parsed <see cref="DateTimeOffset"/> when successful; otherwise null.</returns>
        private DateTimeOffset? ParseDateTimeOffset(object? value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is DateTimeOffset offsetVal)
            {
                return offsetVal;
            }

            if (value is DateTime dateTimeVal)
            {
                // A DateTime whose Kind is Utc gets a zero offset; Local and Unspecified values
                // get the machine's local offset.
                return new DateTimeOffset(dateTimeVal);
            }

            // TryParse uses the current culture, which still reads the "o" round-trip strings this
            // class writes.
            if (value is string stringVal && DateTimeOffset.TryParse(stringVal, out var parsed))
            {
                return parsed;
            }

            // Any other type, or an unparseable string, yields null, so callers fall through to
            // the next store or to "unavailable".
            return null;
        }
    }
}

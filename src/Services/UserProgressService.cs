/*
 * Tracks which lessons a user has completed. It keeps an in-memory map keyed by lesson title,
 * mirrors that map to a JSON file, and, when the app has package identity, also writes two entries
 * per lesson to local application settings. A single shared instance loads the file once when it
 * is constructed. Each write updates the map and rewrites the whole file under the shared lock,
 * then updates local settings on a best-effort basis. Reads check local settings first and fall
 * back to the map. Completion writes can also start cloud-sync calls without awaiting them, and
 * most public methods swallow errors and return a default rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace QuadeLia.Services
{
    /// <summary>
    /// Manages local user progress tracking for lesson completion
    /// Progress file: %LOCALAPPDATA%\EvveRa\user-progress.json
    /// Local settings kept for backwards compatibility with older data
    /// </summary>
    public class UserProgressService
    {
        /// <summary>
        /// Guards only the lazy creation of the singleton; all progress data is guarded by
        /// _settingsLock instead.
        /// </summary>
        private static readonly object _lock = new object();
        private static UserProgressService _instance;
        /// <summary>
        /// Uses check, lock, check so the lock is taken only while no instance exists yet; the
        /// first call constructs the instance, which reads the progress file.
        /// </summary>
        public static UserProgressService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserProgressService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Probed once in the constructor, and every later method trusts this flag rather than
        /// probing again, so a later failure inside a settings call is caught where it happens.
        /// </summary>
        private readonly bool _localSettingsAvailable;
        /// <summary>
        /// Maps each lesson title, compared case-sensitively, to its completion state. It is filled
        /// from the file at startup and written back whole by SaveStateToDisk. It is touched only
        /// under _settingsLock, which is static and so shared by every instance.
        /// </summary>
        private readonly Dictionary<string, LessonComplete> _fileState = new();

        // Thread safety for settings access
        private static readonly object _settingsLock = new();

        // File-based progress storage
        private readonly string _progressDirectory;

        private readonly string _progressFilePath;

        /// <summary>
        /// The default location is an EvveRa folder under the user's local application data
        /// directory.
        /// </summary>
        private UserProgressService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveRa"))
        {
        }

        /// <summary>
        /// Keeps the progress file in the given folder (tests use a folder they own).
        /// </summary>
        internal UserProgressService(string progressDirectory)
        {
            _progressDirectory = progressDirectory;
            _progressFilePath = Path.Combine(_progressDirectory, "user-progress.json");
            _localSettingsAvailable = IsLocalSettingsAvailable();
            // Runs last because it needs _progressFilePath to be set.
            LoadStateFromDisk();
        }

        /// <summary>
        /// Reading ApplicationData.Current.LocalSettings is the whole test; if that read throws,
        /// the settings path stays disabled for the object's lifetime.
        /// </summary>
        private static bool IsLocalSettingsAvailable()
        {
            try
            {
                _ = ApplicationData.Current.LocalSettings;
                return true;
            }
            catch
            {
                // Common when running unpackaged (no app identity)
                return false;
            }
        }

        private void LoadStateFromDisk()
        {
            try
            {
                lock (_settingsLock)
                {
                    // When no file exists nothing changes, so a first run starts with the empty
                    // map.
                    if (File.Exists(_progressFilePath))
                    {
                        var json = File.ReadAllText(_progressFilePath);
                        // Reads the whole file as one title-to-state map; a file holding the JSON
                        // literal null yields null, which leaves the state empty after the Clear
                        // below.
                        var state = JsonSerializer.Deserialize<Dictionary<string, LessonComplete>>(json);

                        _fileState.Clear();
                        if (state != null)
                        {
                            foreach (var kvp in state)
                            {
                                // A null entry such as "Intro": null becomes an explicit
                                // not-completed state, so later lookups see a state object instead
                                // of null.
                                _fileState[kvp.Key] = kvp.Value ?? new LessonComplete { LessonCompleted = false };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore file read errors
                lock (_settingsLock)
                {
                    // Any read or parse failure, such as malformed JSON, discards whatever was
                    // partly loaded and starts from empty progress; the bad file stays on disk
                    // until the next save overwrites it.
                    _fileState.Clear();
                }
            }
        }

        /// <summary>
        /// Serializes the entire map on every call, so the file matches memory as of the last
        /// successful save; any IO or serialization error is reported as false instead of being
        /// thrown.
        /// </summary>
        private bool SaveStateToDisk()
        {
            try
            {
                lock (_settingsLock)
                {
                    // Creates the folder on the first save and has no effect once the folder
                    // exists.
                    Directory.CreateDirectory(_progressDirectory);
                    var json = JsonSerializer.Serialize(_fileState);
                    File.WriteAllText(_progressFilePath, json);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears all stored progress data (both local settings and file)
        /// </summary>
        public void ClearAllProgressData()
        {
            try
            {
                lock (_settingsLock)
                {
                    // Unlike ClearAllProgress, this removes every key in local settings, whether
                    // or not it belongs to a lesson.
                    if (_localSettingsAvailable)
                    {
                        try
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            var keysToRemove = new List<string>();

                            // Collect all keys to remove
                            foreach (var key in localSettings.Values.Keys)
                            {
                                // Keys are copied out first so the settings collection is not
                                // modified while it is being enumerated.
                                keysToRemove.Add(key);
                            }

                            // Remove all keys
                            foreach (var key in keysToRemove)
                            {
                                localSettings.Values.Remove(key);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    _fileState.Clear();
                    if (File.Exists(_progressFilePath))
                    {
                        // The file is deleted rather than rewritten, so a later construction finds
                        // no file and starts empty.
                        File.Delete(_progressFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the file step reach the caller, while errors from the settings step
                // were already swallowed above.
                throw;
            }
        }

        /// <summary>
        /// Marks a lesson as completed and queues the change for cloud sync.
        /// </summary>
        public void SaveCompletionData(string lessonTitle, Subject subject, bool queueForCloudSync = true)
        {
            try
            {
                // Create the completion object
                var lessonComplete = new LessonComplete { LessonCompleted = true };

                // Update in-memory + persist to disk first (authoritative)
                lock (_settingsLock)
                {
                    // The title is used as the key exactly as given, and repeated calls for the
                    // same title simply replace the entry.
                    _fileState[lessonTitle] = lessonComplete;
                    // SaveStateToDisk takes _settingsLock again, which does not block because C#
                    // locks are reentrant on the same thread; its false return on failure is
                    // ignored here.
                    SaveStateToDisk();
                }

                if (queueForCloudSync)
                {
                    // Both sync calls are started and discarded without awaiting, so their
                    // failures never reach this method and they may still be running after it
                    // returns.
                    _ = UserDocumentService.Instance.UploadLessonCompletionAsync(subject.ToString(), lessonTitle, DateTime.UtcNow);
                    _ = ProgressSyncManager.Instance.RecordLessonCompletionAsync(lessonTitle, subject);
                }

                // Best-effort: also persist to local settings if available (older format support)
                if (_localSettingsAvailable)
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(lessonComplete);
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            // Each lesson gets two entries: the bare title holds the JSON state,
                            // and the prefixed key holds the text "True" from bool.TrueString. The
                            // readers below check both forms.
                            localSettings.Values[lessonTitle] = json;
                            localSettings.Values["LessonComplete_" + lessonTitle] = bool.TrueString;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                // Don't throw - we don't want to break the UI if saving fails
            }
        }

        /// <summary>
        /// Backwards compatible method that defaults to Overview subject
        /// </summary>
        public void SaveCompletionData(string lessonTitle, bool queueForCloudSync = true)
        {
            // The cloud upload and sync record are therefore tagged with Subject.Overview.
            SaveCompletionData(lessonTitle, Subject.Overview, queueForCloudSync);
        }

        /// <summary>
        /// Marks a lesson as completed.
        /// </summary>
        public Task MarkLessonCompletedAsync(string lessonTitle, bool queueForCloudSync = true)
        {
            // Performs the same steps as SaveCompletionData, but writes local settings before
            // syncing and calls only ProgressSyncManager, always with Subject.Overview;
            // UserDocumentService is not contacted.
            try
            {
                var lessonComplete = new LessonComplete { LessonCompleted = true };

                lock (_settingsLock)
                {
                    _fileState[lessonTitle] = lessonComplete;
                    SaveStateToDisk();
                }

                if (_localSettingsAvailable)
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(lessonComplete);
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            localSettings.Values[lessonTitle] = json;
                            localSettings.Values["LessonComplete_" + lessonTitle] = bool.TrueString;
                        }
                    }
                    catch { }
                }

                if (queueForCloudSync)
                {
                    _ = ProgressSyncManager.Instance.RecordLessonCompletionAsync(lessonTitle, Subject.Overview);
                }
            }
            catch { }
            // All the work runs synchronously before this line, so callers receive a task that has
            // already completed.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the completion status for a specific lesson
        /// </summary>
        public bool LoadSavedCompletionData(string lessonTitle)
        {
            // Looks first for JSON under the bare title, then for the prefixed flag, then in the
            // in-memory file state.
            try
            {
                // Prefer local settings
                if (_localSettingsAvailable)
                {
                    try
                    {
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            if (localSettings.Values.TryGetValue(lessonTitle, out var value) && value is string json)
                            {
                                var lc = JsonSerializer.Deserialize<LessonComplete>(json);
                                // A JSON entry ends the search even when it says false: with
                                // {"LessonCompleted":false} in settings and true in the file
                                // state, the result is false.
                                return lc?.LessonCompleted ?? false;
                            }

                            var key = "LessonComplete_" + lessonTitle;
                            if (localSettings.Values.TryGetValue(key, out var boolStr) && boolStr is string s && bool.TryParse(s, out var completed))
                            {
                                // The flag is parsed rather than just checked for presence, so a
                                // stored "False" also ends the search with false.
                                return completed;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Fall back to file state
                lock (_settingsLock)
                {
                    // Reached when settings are unavailable, hold neither key, or threw; because
                    // the handler above swallows the exception, the file state can still answer.
                    if (_fileState.TryGetValue(lessonTitle, out var lc))
                    {
                        return lc?.LessonCompleted ?? false;
                    }
                }

                // A title that is unknown to every source counts as not completed.
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads completion status for all lessons in a specific subject
        /// </summary>
        public (int Completed, int Total) LoadSavedCompletionDataCounts(Subject subject)
        {
            try
            {
                // The total is however many titles GetLessonTitlesForSubject returns, and each
                // title is then checked on its own through LoadSavedCompletionData.
                var lessonTitles = GetLessonTitlesForSubject(subject);
                var total = lessonTitles.Count;
                int completed = 0;

                foreach (var title in lessonTitles)
                {
                    if (LoadSavedCompletionData(title))
                        completed++;
                }

                return (completed, total);
            }
            catch (Exception ex)
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// Counts the completed lessons in the given list.
        /// Prefer this when you have a LightweightLesson list already.
        /// </summary>
        public Task<int> GetCompletedLessonCountAsync(List<LightweightLesson> lessons)
        {
            // A JSON entry saying true counts the lesson and skips the flag check; otherwise the
            // prefixed flag is tried. Unlike LoadSavedCompletionData, a JSON false next to a
            // "True" flag still counts.
            try
            {
                int completed = 0;

                // Prefer local settings path
                if (_localSettingsAvailable)
                {
                    try
                    {
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            foreach (var lesson in lessons)
                            {
                                if (localSettings.Values.TryGetValue(lesson.LessonTitle, out var value) && value is string json)
                                {
                                    try
                                    {
                                        var lc = JsonSerializer.Deserialize<LessonComplete>(json);
                                        if (lc?.LessonCompleted == true)
                                        {
                                            completed++;
                                            continue;
                                        }
                                    }
                                    catch { /* ignore */ }
                                }

                                var key = "LessonComplete_" + lesson.LessonTitle;
                                if (localSettings.Values.TryGetValue(key, out var boolStr) && boolStr is string s && bool.TryParse(s, out var done) && done)
                                {
                                    completed++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Fallback to in-memory file state if local settings are unavailable or yielded nothing
                if (!_localSettingsAvailable || completed == 0)
                {
                    // This pass runs only when settings found no completions, so counts from the
                    // two sources are never added together. For example, three lessons with none
                    // in settings and two in the file state give 2. A lesson listed twice is
                    // counted twice in either pass.
                    lock (_settingsLock)
                    {
                        foreach (var lesson in lessons)
                        {
                            if (_fileState.TryGetValue(lesson.LessonTitle, out var state) && state?.LessonCompleted == true)
                                completed++;
                        }
                    }
                }

                return Task.FromResult(completed);
            }
            catch (Exception ex)
            {
                // A null list ends up here and yields 0.
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Gets all lesson titles for a specific subject
        /// </summary>
        private List<string> GetLessonTitlesForSubject(Subject subject)
        {
            return new List<string>();
        }

        /// <summary>
        /// Marks a lesson as incomplete (resets progress)
        /// </summary>
        public void MarkLessonIncomplete(string lessonTitle)
        {
            try
            {
                lock (_settingsLock)
                {
                    // Removing the entry, rather than storing false, leaves the lesson reading as
                    // not completed; the file is rewritten only when the title was present.
                    if (_fileState.ContainsKey(lessonTitle))
                    {
                        _fileState.Remove(lessonTitle);
                        SaveStateToDisk();
                    }
                }

                if (_localSettingsAvailable)
                {
                    try
                    {
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;
                            localSettings.Values.Remove(lessonTitle);
                            // Both settings forms are removed, so LoadSavedCompletionData finds
                            // neither and falls through to the now-cleared file state.
                            localSettings.Values.Remove("LessonComplete_" + lessonTitle);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                // Handle exception silently
            }
        }

        /// <summary>
        /// Clears all saved progress data (for testing/reset purposes)
        /// </summary>
        /// <returns>True if the operation was successful, false otherwise</returns>
        public bool ClearAllProgress()
        {
            bool success = true;

            try
            {
                // Clear in-memory cache
                lock (_settingsLock)
                {
                    _fileState.Clear();
                    // Writes an empty map to the file instead of deleting it, unlike
                    // ClearAllProgressData; a failed write makes the call return false even though
                    // memory is already cleared.
                    success = SaveStateToDisk();
                }

                // Clear local settings
                if (_localSettingsAvailable)
                {
                    try
                    {
                        // First pass: collect all keys to remove
                        var keysToRemove = new List<string>();
                        lock (_settingsLock)
                        {
                            var localSettings = ApplicationData.Current.LocalSettings;

                            // Iterate through all settings and find keys to remove
                            foreach (var pair in localSettings.Values)
                            {
                                // Any string value that parses as LessonComplete JSON is removed,
                                // whatever its key. Any value whose key has the "LessonComplete_"
                                // prefix is removed.
                                if (pair.Value is string json && !pair.Key.StartsWith("LessonComplete_"))
                                {
                                    try
                                    {
                                        // With default serializer options unknown properties are
                                        // ignored, so any string holding a JSON object parses to a
                                        // non-null LessonComplete and is removed, while plain text
                                        // or the literal null is kept.
                                        var state = JsonSerializer.Deserialize<LessonComplete>(json);
                                        if (state != null)
                                        {
                                            keysToRemove.Add(pair.Key);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else if (pair.Key.StartsWith("LessonComplete_"))
                                {
                                    keysToRemove.Add(pair.Key);
                                }
                            }

                            // Second pass: remove the collected keys
                            foreach (var key in keysToRemove)
                            {
                                // Removal is deferred to this second loop so the collection is not
                                // modified while the first loop enumerates it.
                                localSettings.Values.Remove(key);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A settings failure makes the call return false even if the file step
                        // succeeded.
                        success = false;
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets overall progress across all subjects
        /// </summary>
        public (int Completed, int Total) GetOverallProgress()
        {
            int totalCompleted = 0;
            int totalLessons = 0;

            try
            {
                // Each subject's completed and total counts are added into the running sums, in
                // the order Enum.GetValues returns the subjects.
                foreach (Subject subject in Enum.GetValues<Subject>())
                {
                    var (completed, total) = LoadSavedCompletionDataCounts(subject);
                    totalCompleted += completed;
                    totalLessons += total;
                }
            }
            catch (Exception ex)
            {
                // Handle exception silently
            }

            return (totalCompleted, totalLessons);
        }

        /// <summary>
        /// Gets detailed progress statistics
        /// </summary>
        public Task<Dictionary<string, object>> GetProgressStatisticsAsync()
        {
            // The scan runs on a thread-pool thread and still takes _settingsLock there.
            return Task.Run(() =>
            {
                var stats = new Dictionary<string, object>();

                try
                {
                    int totalStored = 0;
                    int completed = 0;

                    if (_localSettingsAvailable)
                    {
                        try
                        {
                            lock (_settingsLock)
                            {
                                foreach (var pair in ApplicationData.Current.LocalSettings.Values)
                                {
                                    // Every settings entry is counted, including the prefixed flag
                                    // keys and any unrelated settings, so one completed lesson
                                    // stored in both forms adds two to this total.
                                    totalStored++;
                                    if (pair.Value is string json)
                                    {
                                        try
                                        {
                                            var lc = JsonSerializer.Deserialize<LessonComplete>(json);
                                            // Flag values such as "True" are not valid JSON, so
                                            // their parse throws and is skipped; only JSON-form
                                            // entries add to completed.
                                            if (lc?.LessonCompleted == true)
                                                completed++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // If local settings are empty/unavailable, fall back to file state
                    if (!_localSettingsAvailable || completed == 0)
                    {
                        // When settings show no completions, the total is replaced by the number
                        // of file-state entries, which includes entries marked not completed.
                        lock (_settingsLock)
                        {
                            totalStored = _fileState.Count;
                            foreach (var kvp in _fileState)
                            {
                                if (kvp.Value?.LessonCompleted == true)
                                    completed++;
                            }
                        }
                    }

                    stats["TotalStoredKeys"] = totalStored;
                    stats["CompletedLessons"] = completed;
                    stats["TimestampUtc"] = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // Handle exception silently
                }

                // If an unexpected error occurs, the returned dictionary may be missing some or
                // all of its three keys.
                return stats;
            });
        }
    }
}

/*
 * Keeps three kinds of per-report state, all keyed by a request's draft key. A JSON draft and a
 * round-trip timestamp marker go into the packaged local settings container under hashed keys, and
 * a JSON list of queued submissions goes into a file in the app's local folder. Drafts and markers
 * expire lazily: a read that finds one older than 24 hours deletes it and reports nothing.
 * QueuePending and RemovePending each hold the file lock for their whole load, change and rewrite,
 * but LoadPendingQueue and SavePendingQueue each take it separately. Settings and file errors are
 * caught, so reads yield null, false or an empty list and failed writes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// Local-only report draft + 24h submitted markers + offline pending queue.
/// Uses settings when packaged; falls back to a process-local dictionary for unpackaged tests.
/// </summary>
public static class ReportSheetLocalStore
{
    /// <summary>
    /// Separate prefixes keep a draft and a submitted marker for the same draft key in distinct
    /// settings entries.
    /// </summary>
    private const string DraftPrefix = "report_sheet_draft_v1_";
    private const string SubmittedPrefix = "report_sheet_submitted_v1_";
    private const string PendingFileName = "report_sheet_pending_v1.json";
    private const string FallbackFolderName = "QuadeLia";
    /// <summary>
    /// Cap on queued submissions; QueuePending discards the oldest entries beyond this count.
    /// </summary>
    private const int MaxPendingEntries = 50;

    /// <summary>
    /// Age limit for both drafts and submitted markers, measured against UtcNow at each read.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    /// <summary>
    /// Stands in for the settings container when it can't be reached; its contents last only for
    /// the process lifetime and every access is guarded by MemoryLock.
    /// </summary>
    private static readonly Dictionary<string, string> MemoryFallback = new();
    private static readonly object MemoryLock = new();
    /// <summary>
    /// Serializes loading, changing and rewriting the pending queue file across threads of this
    /// process.
    /// </summary>
    private static readonly object PendingFileLock = new();

    /// <summary>
    /// Draft shape as stored in settings JSON; Category holds the enum name as text, as written by
    /// SaveDraft.
    /// </summary>
    public sealed class DraftRecord
    {
        public string? Category { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Set on every SaveDraft, so each save restarts the 24-hour window.
        /// </summary>
        public DateTime SavedAtUtc { get; set; }

        /// <summary>
        /// Feedback ID of the submission created for this draft. Null until the first submission lands.
        /// </summary>
        public string? FeedbackId { get; set; }
    }

    /// <summary>
    /// One queued report awaiting delivery.
    /// </summary>
    public sealed class PendingSubmission
    {
        public string DraftKey { get; set; } = string.Empty;
        /// <summary>
        /// RemovePending matches on this ordinally; an entry with a blank value is dropped by any
        /// RemovePending call given a non-empty id list.
        /// </summary>
        public string? FeedbackId { get; set; }
        public ReportSheetSurface Surface { get; set; }
        public string? Category { get; set; }
        public string Description { get; set; } = string.Empty;
        public string SubjectTitle { get; set; } = string.Empty;
        public string? LessonId { get; set; }
        public string? LessonName { get; set; }
        public string? ReviewQuestionJson { get; set; }
        public string? TestQuestionJson { get; set; }
        public string? CompletedTestJson { get; set; }
        /// <summary>
        /// Not read by the store; trimming in QueuePending goes by list position, not by this time.
        /// </summary>
        public DateTime QueuedAtUtc { get; set; }
    }

    /// <summary>
    /// Returns the draft only when it parses and is within Retention; an expired or
    /// null-deserializing record is deleted first, while an exception just yields null. Example:
    /// saved 08:00 UTC and read 08:30 the next day is 24.5 hours old, so it is cleared.
    /// </summary>
    public static DraftRecord? LoadDraft(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey)) return null;
        try
        {
            var raw = ReadSetting(SettingKey(DraftPrefix, draftKey));
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var record = JsonSerializer.Deserialize<DraftRecord>(raw);
            if (record == null || DateTime.UtcNow - record.SavedAtUtc > Retention)
            {
                ClearDraft(draftKey);
                return null;
            }

            return record;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier draft for this key; a null description is stored as empty text and a
    /// null category as a null field.
    /// </summary>
    public static void SaveDraft(
        string draftKey,
        FeedbackManager.IssueCategory? category,
        string? description,
        string? feedbackId = null)
    {
        if (string.IsNullOrWhiteSpace(draftKey)) return;
        var record = new DraftRecord
        {
            Category = category?.ToString(),
            Description = description ?? string.Empty,
            FeedbackId = feedbackId,
            SavedAtUtc = DateTime.UtcNow
        };
        WriteSetting(SettingKey(DraftPrefix, draftKey), JsonSerializer.Serialize(record));
    }

    public static void ClearDraft(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey)) return;
        DeleteSetting(SettingKey(DraftPrefix, draftKey));
    }

    /// <summary>
    /// Returns the UTC time of the most recent report for this surface+content if
    /// within <see cref="Retention"/> (24h). Expired markers are deleted on read.
    /// </summary>
    public static bool TryGetRecentReportDate(string draftKey, out DateTime reportedAtUtc)
    {
        reportedAtUtc = default;
        if (string.IsNullOrWhiteSpace(draftKey)) return false;
        try
        {
            var raw = ReadSetting(SettingKey(SubmittedPrefix, draftKey));
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // RoundtripKind keeps the UTC kind that MarkReported's "O" format wrote, so the age
            // check below compares two UTC times.
            if (!DateTime.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out reportedAtUtc))
                return false;

            if (DateTime.UtcNow - reportedAtUtc > Retention)
            {
                DeleteSetting(SettingKey(SubmittedPrefix, draftKey));
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Records a successful submit for the 24h duplicate cooldown.</summary>
    public static void MarkReported(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey)) return;
        // The round-trip "O" text is what TryGetRecentReportDate parses back.
        WriteSetting(SettingKey(SubmittedPrefix, draftKey), DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Appends at the end, then trims from the front so the newest MaxPendingEntries survive;
    /// returns false for null input or a failed rewrite. Example: 50 queued plus one new makes 51,
    /// so index 0 is removed and 50 are written.
    /// </summary>
    public static bool QueuePending(PendingSubmission pending)
    {
        if (pending == null) return false;
        lock (PendingFileLock)
        {
            var queue = LoadPendingQueueUnlocked();
            queue.Add(pending);
            while (queue.Count > MaxPendingEntries)
                queue.RemoveAt(0);
            return SavePendingQueueUnlocked(queue);
        }
    }

    /// <summary>
    /// Returns a fresh list read from disk; edits to it reach the file only when passed to
    /// SavePendingQueue.
    /// </summary>
    public static IReadOnlyList<PendingSubmission> LoadPendingQueue()
    {
        lock (PendingFileLock)
        {
            return LoadPendingQueueUnlocked();
        }
    }

    /// <summary>
    /// Replaces the file contents with exactly the given list, holding the lock only for the write;
    /// the save result is discarded.
    /// </summary>
    public static void SavePendingQueue(IReadOnlyList<PendingSubmission> queue)
    {
        lock (PendingFileLock)
        {
            SavePendingQueueUnlocked(queue);
        }
    }

    /// <summary>
    /// Keeps entries whose FeedbackId is non-blank and not among the given ids, so null entries and
    /// entries without an id go along with the matches.
    /// </summary>
    public static void RemovePending(IReadOnlyCollection<string> feedbackIds)
    {
        if (feedbackIds == null || feedbackIds.Count == 0) return;
        var idSet = new HashSet<string>(feedbackIds, StringComparer.Ordinal);
        lock (PendingFileLock)
        {
            var queue = LoadPendingQueueUnlocked();
            var filtered = new List<PendingSubmission>(queue.Count);
            foreach (var entry in queue)
            {
                if (entry == null) continue;
                if (string.IsNullOrWhiteSpace(entry.FeedbackId) || idSet.Contains(entry.FeedbackId))
                    continue;
                filtered.Add(entry);
            }
            // Equal counts mean nothing was dropped, so the rewrite is skipped.
            if (filtered.Count == queue.Count) return;
            SavePendingQueueUnlocked(filtered);
        }
    }

    // MARK: - Pending queue file (caller must hold PendingFileLock)

    private static List<PendingSubmission> LoadPendingQueueUnlocked()
    {
        // A missing, blank, unreadable or malformed file all read as an empty queue, so the next
        // save replaces a damaged file.
        try
        {
            var path = PendingFilePath();
            if (!File.Exists(path)) return new List<PendingSubmission>();
            var raw = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(raw))
                return new List<PendingSubmission>();
            return JsonSerializer.Deserialize<List<PendingSubmission>>(raw)
                ?? new List<PendingSubmission>();
        }
        catch (Exception)
        {
            return new List<PendingSubmission>();
        }
    }

    /// <summary>
    /// Writes the list to a sibling .tmp file and then moves it over the real one, so an
    /// interrupted write leaves the previous file in place; returns false on any IO or
    /// serialization error.
    /// </summary>
    private static bool SavePendingQueueUnlocked(IReadOnlyList<PendingSubmission> queue)
    {
        try
        {
            var path = PendingFilePath();
            var json = JsonSerializer.Serialize(queue ?? new List<PendingSubmission>());
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string PendingFilePath() =>
        Path.Combine(StorageRoot(), PendingFileName);

    // MARK: - Storage root (app data when packaged)

    private static string StorageRoot()
    {
        // LocalFolder throws when no package app data is available; the fallback folder is then
        // created if missing, on every call.
        try
        {
            return Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        }
        catch
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FallbackFolderName);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // MARK: - Key generation

    private static string SettingKey(string prefix, string draftKey)
    {
        // Hashing gives a fixed-length key of the prefix plus 64 lowercase hex characters, however
        // long the draft key is, such as one holding a whole question text.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(draftKey ?? string.Empty));
        return prefix + Convert.ToHexString(hash).ToLowerInvariant();
    }

    // MARK: - Storage IO

    private static string? ReadSetting(string key)
    {
        // Packaged settings take precedence; the memory dictionary is used only when the container
        // can't be obtained.
        if (TryGetPackagedSettings(out var settings) && settings != null)
        {
            // Stored values come back as object; a missing entry and a null value both read as
            // null.
            if (!settings.Values.TryGetValue(key, out var value) || value == null)
                return null;
            return value.ToString();
        }

        lock (MemoryLock)
        {
            return MemoryFallback.TryGetValue(key, out var value) ? value : null;
        }
    }

    private static void WriteSetting(string key, string value)
    {
        if (TryGetPackagedSettings(out var settings) && settings != null)
        {
            try
            {
                // Failures here are dropped, so a draft or marker may simply not be saved.
                settings.Values[key] = value;
            }
            catch (Exception)
            {
                // Best-effort local draft
            }
            return;
        }

        lock (MemoryLock)
        {
            MemoryFallback[key] = value;
        }
    }

    private static void DeleteSetting(string key)
    {
        if (TryGetPackagedSettings(out var settings) && settings != null)
        {
            try
            {
                settings.Values.Remove(key);
            }
            catch (Exception)
            {
                // ignore
            }
            return;
        }

        lock (MemoryLock)
        {
            MemoryFallback.Remove(key);
        }
    }

    /// <summary>
    /// Probes LocalSettings on every call without caching; any exception counts as unpackaged and
    /// sends callers to the memory fallback.
    /// </summary>
    private static bool TryGetPackagedSettings(out Windows.Storage.ApplicationDataContainer? settings)
    {
        settings = null;
        try
        {
            settings = Windows.Storage.ApplicationData.Current.LocalSettings;
            return true;
        }
        catch
        {
            return false;
        }
    }
}

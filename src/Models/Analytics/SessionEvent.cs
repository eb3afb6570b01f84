using System;
using System.Collections.Generic;
using QuadeLia.Services;

namespace QuadeLia.Models.Analytics
{
    /// <summary>
    /// Tracks app session lifecycle events
    /// Records when users open/close the app to measure engagement patterns
    /// </summary>
    public class SessionEvent
    {
        /// <summary>
        /// Unique identifier for this normalized analytics event.
        /// The caller creates this once before any fallback write is attempted and serializes it immediately.
        /// </summary>
        public string EventId { get; set; }

        /// <summary>
        /// Private account generation captured when the session-start archive is written.
        /// It is intentionally not serialized into Analytics-v2.
        /// </summary>
        internal long AccountGeneration { get; set; }

        /// <summary>
        /// Event type: SessionStarted or SessionEnded
        /// </summary>
        public SessionEventType EventType { get; set; }

        /// <summary>
        /// Timestamp when the event occurred (UTC)
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Day key in YYYY-MM-DD format for daily aggregation in Firebase
        /// </summary>
        public string DayKey { get; set; }

        /// <summary>
        /// Unique session identifier - links SessionStarted to SessionEnded
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Current database version identifier (e.g., "v2026_03_05_birdstrike_test")
        /// </summary>
        public string DatabaseVersion { get; set; }

        /// <summary>
        /// Human-readable database version (e.g., "v2026.03.05.birdstrike.01")
        /// </summary>
        public string DatabaseVersionReadable { get; set; }

        /// <summary>
        /// App version at time of event (e.g., "2.0.0.3")
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// App build number for more granular tracking
        /// </summary>
        public string AppBuild { get; set; }

        /// <summary>
        /// Platform identifier (Windows, Android, iOS)
        /// </summary>
        public string Platform { get; set; }

        /// <summary>
        /// Authenticated Firebase user ID. Null/empty means local/offline.
        /// </summary>
        public string? Uid { get; set; }

        /// <summary>
        /// Authenticated app user ID used for session attribution.
        /// Null/empty means local/offline.
        /// </summary>
        public string? SessionUserId { get; set; }

        /// <summary>
        /// Source of Uid/SessionUserId: serverUserId, emailLookup, localFallback.
        /// </summary>
        public string? IdentitySource { get; set; }

        /// <summary>
        /// Device information (optional but helpful for debugging)
        /// </summary>
        public DeviceInfo? DeviceInfo { get; set; }

        /// <summary>
        /// Duration of the session in seconds (only populated on SessionEnded)
        /// </summary>
        public int? SessionDurationSeconds { get; set; }

        /// <summary>
        /// Additional metadata for future extensibility
        /// Example: subscription level, app settings, etc.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// When set, overrides the eventType written to Firestore.
        /// Used to emit canonical schema.ts event names while keeping
        /// the local SQLite queue using the short enum strings.
        /// Example: "session_started", "new_user_acquisition"
        /// </summary>
        public string? SchemaEventTypeOverride { get; set; }

        /// <summary>
        /// Canonical Analytics-v2 event params. Emitted as object field `params`.
        /// </summary>
        public Dictionary<string, object>? Params { get; set; }

        /// <summary>
        /// Timestamp is UTC, so DayKey is the UTC day, not the local one; sessions near midnight
        /// can fall on a different day than the user sees.
        /// </summary>
        public SessionEvent()
        {
            Timestamp = DateTime.UtcNow;
            DayKey = Timestamp.ToString("yyyy-MM-dd");
            Platform = "Windows";
            Metadata = new Dictionary<string, object>();
        }

        /// <summary>
        /// Converts to Firestore document format
        /// Field names use camelCase to match Firestore conventions
        /// </summary>
        public Dictionary<string, object> ToFirestoreDocument()
        {
            // The eventType priority is the override first, then "session_started" for starts,
            // then the lowercased enum name.
            var doc = new Dictionary<string, object>
            {
                { "eventId", EventId ?? "" },
                { "eventType", (!string.IsNullOrWhiteSpace(SchemaEventTypeOverride)
                  ? SchemaEventTypeOverride
                  : (EventType == SessionEventType.AppOpened ? "session_started" : EventType.ToString().ToLower())) },
                { "timestamp", Timestamp },  // Firestore shows as readable date
                { "dayKey", DayKey ?? Timestamp.ToString("yyyy-MM-dd") },
                { "sessionId", SessionId ?? "" },
                { "databaseVersion", DatabaseVersion ?? "unknown" },
                { "databaseVersionReadable", DatabaseVersionReadable ?? "unknown" },
                { "appVersion", AppVersion ?? "unknown" },
                { "appBuild", AppBuild ?? "1" },
                { "platform", Platform ?? "Windows" },
                { "schemaRev", 7 },
                { "clientTimestamp", Timestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }
            };

            // Add device info if available
            if (DeviceInfo != null)
            {
                // Each device field gets a placeholder on its own, so a partly filled DeviceInfo
                // still writes all three keys.
                doc["deviceModel"] = DeviceInfo.DeviceModel ?? "unknown";
                doc["osVersion"] = DeviceInfo.OSVersion ?? "unknown";
                doc["userId"] = DeviceInfo.UserId ?? "unknown";
            }

            // Identity fields are left out entirely when blank, so offline events carry no uid
            // keys at all.
            if (!string.IsNullOrWhiteSpace(Uid))
                doc["uid"] = Uid;
            if (!string.IsNullOrWhiteSpace(SessionUserId))
                doc["sessionUserId"] = SessionUserId;
            if (!string.IsNullOrWhiteSpace(IdentitySource))
                doc["identitySource"] = IdentitySource;

            // Add session duration only for SessionEnded events
            if (SessionDurationSeconds.HasValue)
                doc["sessionDurationSeconds"] = SessionDurationSeconds.Value;

            // Canonical Analytics-v2 event params
            if (Params != null && Params.Count > 0)
                doc["params"] = Params;

            // Merge in any additional metadata
            if (Metadata != null && Metadata.Count > 0)
            {
                // Reserved keys and params are added first, so metadata can only add new keys and
                // never replace them.
                foreach (var kvp in Metadata)
                {
                    // Avoid overwriting reserved field names
                    if (!doc.ContainsKey(kvp.Key))
                        doc[kvp.Key] = kvp.Value;
                }
            }

            // Params and metadata dictionaries are placed in the document by reference, not
            // copied.
            return doc;
        }

        /// <summary>
        /// String representation for debugging
        /// </summary>
        public override string ToString()
        {
            string duration = SessionDurationSeconds.HasValue
                ? $", Duration: {SessionDurationSeconds}s"
                : "";
            // Matches the document's name for starts; other types keep the enum casing here, while
            // the document lowercases them.
            string evtName = (EventType == SessionEventType.AppOpened ? "session_started" : EventType.ToString());
            return $"SessionEvent[{evtName}] @ {Timestamp:yyyy-MM-dd HH:mm:ss} | DayKey: {DayKey} | Session: {SessionId} | DB: {DatabaseVersionReadable} | App: {AppVersion} (Build {AppBuild}){duration}";
        }
    }

    /// <summary>
    /// Device information captured for debugging/analytics
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Device model (e.g., "DESKTOP-ABC123", "PC")
        /// </summary>
        public string? DeviceModel { get; set; }

        /// <summary>
        /// Operating system version (e.g., "Windows 11 Pro")
        /// </summary>
        public string? OSVersion { get; set; }

        /// <summary>
        /// Anonymous user identifier (use AppSettings.UserId if available)
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// String representation for debugging
        /// </summary>
        public override string ToString()
        {
            // Shows at most the first 8 characters of the user ID; a null ID prints as empty.
            return $"{DeviceModel} | {OSVersion} | User: {UserId?.Substring(0, Math.Min(8, UserId?.Length ?? 0))}...";
        }
    }
}

/*
 * Converts loosely typed, string-keyed object maps into typed progress values. The list,
 * nested-map and number-array readers feed ReadUnifiedRCThreeSectionsData, which builds a
 * three-section RC result only when the schema version is known and all three section maps are
 * present. ReadSyncMetadata fills a missing timestamp, platform or version with a fallback, so
 * every record yields usable metadata. The rest holds the database path and connection factory, a
 * lock object, timing constants for the ACT gateway, foreground sync and metadata polling, and two
 * plain data classes.
 */
using QuadeLia.Models;
using QuadeLia.Views.Tests;
using QuadeLia.Views.Tests.PBM.ACTSimulator;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using CommunityToolkit.Mvvm.Messaging;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuadeLia.Services
{
    /// <summary>
    /// Tracks player progress for all test types + CSTA syllabus progress.
    /// </summary>
    public sealed partial class ProgressSyncManager
    {
        /// <summary>
        /// Gives each element's ToString(), skipping null and blank entries. For example, ["a",
        /// null, " ", 5] becomes ["a", "5"].
        /// </summary>
        private static List<string>? ReadStringArray(Dictionary<string, object> source, string key)
        {
            // A missing key and a key stored as null both give null, so callers cannot tell the
            // two apart.
            if (!source.TryGetValue(key, out var raw) || raw == null)
            {
                return null;
            }

            // A lone string value fails this test because string is IEnumerable<char>, not
            // IEnumerable<object>. A List<int> fails it too, because covariance does not apply to
            // value types. Both cases fall through to null.
            if (raw is IEnumerable<object> items)
            {
                return [.. items
                .Select(item => item?.ToString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!)];
            }

            return null;
        }

        private static UnifiedRCThreeSectionsData? ReadUnifiedRCThreeSectionsData(Dictionary<string, object> source, string key)
        {
            // Every section and total is read from this nested map, not from the top-level source.
            var threeSections = ReadObjectMap(source, key);
            if (threeSections == null)
                return null;

            // Version guard: reject records from a future app version that used a different
            // structure. Records without a version field default to version 0, which is
            // treated as legacy-compatible and accepted.
            const int knownThreeSectionsVersion = 0;
            var recordVersion = ReadInt(threeSections, "schemaVersion");
            if (recordVersion > knownThreeSectionsVersion)
                return null; // unknown future schema — drop rather than mis-hydrate

            var throttleMap = ReadObjectMap(threeSections, "throttleSection");
            var joystickMap = ReadObjectMap(threeSections, "joystickSection");
            var comboMap = ReadObjectMap(threeSections, "comboSection");

            // A record missing any one of the three sections is dropped whole instead of being
            // built with a partial result.
            if (throttleMap == null || joystickMap == null || comboMap == null)
                return null;

            return new UnifiedRCThreeSectionsData
            {
                ThrottleSection = ReadUnifiedRCThreeSectionsSection(throttleMap),
                JoystickSection = ReadUnifiedRCThreeSectionsSection(joystickMap),
                ComboSection = ReadUnifiedRCThreeSectionsSection(comboMap),
                TotalTimeUsed = ReadInt(threeSections, "totalTimeUsed"),
                BreakDurations = ReadDoubleArray(threeSections, "breakDurations"),
                OverallPassed = ReadBoolean(threeSections, "overallPassed")
            };
        }

        /// <summary>
        /// Unlike the three-section reader, this never returns null. A section map with none of
        /// these keys still produces a result, built from whatever each reader returns for an
        /// absent key.
        /// </summary>
        private static UnifiedRCThreeSectionsSectionResult ReadUnifiedRCThreeSectionsSection(Dictionary<string, object> source)
        {
            return new UnifiedRCThreeSectionsSectionResult
            {
                Score = ReadInt(source, "score"),
                TimeUsed = ReadInt(source, "timeUsed"),
                Passed = ReadBoolean(source, "passed"),
                TargetBiasAzimuth = ReadNullableInt(source, "targetBiasAzimuth"),
                TargetBiasMain = ReadNullableInt(source, "targetBiasMain"),
                TargetBiasDifference = ReadNullableInt(source, "targetBiasDifference"),
                IsDLTDataAvailable = ReadNullableBoolean(source, "isDLTDataAvailable"),
                DLTScore = ReadNullableDouble(source, "dltScore"),
                DLTSoundInterval = ReadNullableDouble(source, "dltSoundInterval"),
                DLTTargetEar = ReadString(source, "dltTargetEar"),
                IsEmergencyDataAvailable = ReadBoolean(source, "isEmergencyDataAvailable"),
                EmergencyReactionTime = ReadNullableDouble(source, "emergencyReactionTime"),
                WasEmergencyResponseCorrect = ReadNullableBoolean(source, "wasEmergencyResponseCorrect"),
                EmergencyPresented = ReadString(source, "emergencyPresented")
            };
        }

        /// <summary>
        /// Returns null when the key is absent, holds null or holds something that is not a
        /// string-keyed map.
        /// </summary>
        private static Dictionary<string, object>? ReadObjectMap(Dictionary<string, object> source, string key)
        {
            if (!source.TryGetValue(key, out var raw) || raw == null)
            {
                return null;
            }

            // An existing Dictionary is returned as the same instance, so any change a caller
            // makes to it also changes the source.
            if (raw is Dictionary<string, object> map)
            {
                return map;
            }

            if (raw is IDictionary<string, object> dictionaryMap)
            {
                // Other IDictionary implementations are copied, with ordinal (case-sensitive) key
                // comparison.
                return new Dictionary<string, object>(dictionaryMap, StringComparer.Ordinal);
            }

            return null;
        }

        /// <summary>
        /// Never returns null, so BreakDurations is always a list, possibly empty.
        /// </summary>
        private static List<double> ReadDoubleArray(Dictionary<string, object> source, string key)
        {
            if (!source.TryGetValue(key, out var raw) || raw == null)
            {
                return [];
            }

            // A scalar or map stored under the key gives an empty list rather than an error.
            if (raw is not IEnumerable<object> items)
            {
                return [];
            }

            var output = new List<double>();
            foreach (var item in items)
            {
                double parsed;
                // Only double, float, int, long and parseable strings are kept. For example, [1,
                // "2.5", "x", true] becomes [1.0, 2.5]. A long larger than 2^53 loses precision
                // when converted.
                switch (item)
                {
                    case double value:
                        parsed = value;
                        break;
                    case float value:
                        parsed = value;
                        break;
                    case int value:
                        parsed = value;
                        break;
                    case long value:
                        parsed = value;
                        break;
                    // NumberStyles.Any with the invariant culture allows thousands separators and
                    // exponents, so "1,000" reads as 1000 and "1e3" also reads as 1000.
                    case string value when double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fromString):
                        parsed = fromString;
                        break;
                    default:
                        // Skips the Add below, so unsupported or unparseable elements vanish
                        // silently.
                        continue;
                }

                output.Add(parsed);
            }

            return output;
        }

        private static SyncMetadata ReadSyncMetadata(Dictionary<string, object> source)
        {
            var metadata = ReadObjectMap(source, "syncMetadata");
            if (metadata != null)
            {
                // With no createdAt the current UTC time is used. modifiedAt then falls back to
                // createdAt, so a record without either gets two equal timestamps.
                var createdAt = ReadDateTime(metadata, "createdAt") ?? DateTime.UtcNow;
                var modifiedAt = ReadDateTime(metadata, "modifiedAt") ?? createdAt;
                var syncedAt = ReadDateTime(metadata, "syncedAt");
                var sourceDeviceId = ReadString(metadata, "sourceDeviceId") ?? string.Empty;
                var sourcePlatformRaw = ReadString(metadata, "sourcePlatform") ?? SyncPlatform.Windows.ToString();
                var version = ReadInt(metadata, "version");

                // Parsing ignores case. A missing or unrecognized platform name falls back to
                // Windows.
                if (!Enum.TryParse<SyncPlatform>(sourcePlatformRaw, ignoreCase: true, out var sourcePlatform))
                {
                    sourcePlatform = SyncPlatform.Windows;
                }

                // A version of 0 or below is raised to 1. For example, 0 or -3 becomes 1, while 4
                // stays 4.
                return new SyncMetadata
                {
                    CreatedAt = createdAt,
                    ModifiedAt = modifiedAt,
                    SyncedAt = syncedAt,
                    SourceDeviceId = sourceDeviceId,
                    SourcePlatform = sourcePlatform,
                    Version = version <= 0 ? 1 : version
                };
            }

            // With no syncMetadata map, a fresh Windows stamp is built using the current time for
            // both timestamps.
            return ProgressSyncModelHelpers.CreateWindowsSyncMetadata(DateTime.UtcNow, DateTime.UtcNow);
        }

        private static Guid? TryParseGuid(string raw)
        {
            // Invalid or null input gives null instead of throwing.
            return Guid.TryParse(raw, out var parsed) ? parsed : null;
        }

        private static int SafeParseInt(string raw)
        {
            // Accepts surrounding whitespace and a leading sign. Values like "12.5", overflowing
            // numbers and null all give 0, which cannot be told apart from a real zero.
            return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
        }

        private static DateTime ToLocalStorageDateTime(DateTime dateTime)
        {
            // Only UTC values are converted. Values whose Kind is Local or Unspecified pass
            // through unchanged.
            return dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
        }

        private static SQLiteAsyncConnection CreateDatabaseConnection()
        {
            // Each call opens a new connection. The second argument tells sqlite-net to store
            // DateTime values as ticks.
            return new SQLiteAsyncConnection(DatabasePath, true);
        }

        /// <summary>
        /// The database file sits in the per-user local application data folder.
        /// </summary>
        private static readonly string DatabasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveRa.db3");

        private static readonly object InstanceLock = new();

        /// <summary>
        /// How long the ACT gateway waits for the server to confirm a deletion before proceeding regardless.
        /// </summary>
        private static readonly TimeSpan ACTDeletionWaitLimit = TimeSpan.FromSeconds(20);

        /// <summary>
        /// On a read timeout, how long to wait before re-checking whether the persisted write-intent is gone.
        /// </summary>
        private static readonly TimeSpan ACTAmbiguousPushSettleTime = TimeSpan.FromSeconds(70);

        /// <summary>
        /// Avoids turning focus/resume loops into repeated cloud traffic while still allowing quick retries.
        /// </summary>
        private static readonly TimeSpan ForegroundSyncCooldown = TimeSpan.FromSeconds(4);

        /// <summary>
        /// How long to wait after a gateway transport failure before the single replay retry.
        /// </summary>
        private static readonly TimeSpan GatewayUnavailableRetryDelay = TimeSpan.FromSeconds(20);

        /// <summary>
        /// How often the progress metadata doc is polled while the app is foregrounded.
        /// </summary>
        private static readonly TimeSpan ProgressMetadataPollInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// A known-empty ACT session list for building a metadata stamp.
        /// </summary>
        private static readonly JsonElement NoCloudACTSessions =
            JsonDocument.Parse("{\"act\":[]}").RootElement.Clone();
        /// <summary>
        /// Strings and the list default to empty so consumers need not null-check them. The
        /// nullable times and status code stay null until they are assigned.
        /// </summary>
        public sealed class ProgressSyncDiagnosticsSnapshot
        {
            public bool IsAuthenticated { get; set; }
            public bool IsAnonymous { get; set; }
            public string CurrentUid { get; set; } = string.Empty;
            public int PendingCategoryCount { get; set; }
            public List<string> PendingCategories { get; set; } = [];
            public DateTime? LastSyncAtUtc { get; set; }
            public DateTime? LastPushAttemptAtUtc { get; set; }
            public DateTime? LastPushSuccessAtUtc { get; set; }
            public int? LastPushStatusCode { get; set; }
            public string LastPushError { get; set; } = string.Empty;
            public string LastPushAcknowledgedCategories { get; set; } = string.Empty;
        }

        /// <summary>
        /// The property name is lowercase so it lines up with a result column called name when rows
        /// are mapped by property name.
        /// </summary>
        private sealed class ProgressSyncTableInfoRow
        {
            public string name { get; set; } = string.Empty;
        }
    }
}

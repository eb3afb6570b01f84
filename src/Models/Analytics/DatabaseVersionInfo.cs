using System;
using QuadeLia.Services;

namespace QuadeLia.Models.Analytics
{
    /// <summary>
    /// Holds current and last synced database version information
    /// Used for tracking question database versions from cloud sync
    /// </summary>
    public class DatabaseVersionInfo
    {
        /// <summary>
        /// Internal version identifier (e.g., "v2026_03_05_001")
        /// </summary>
        public string CurrentVersion { get; set; }

        /// <summary>
        /// Human-readable version (e.g., "2026.03.05.001")
        /// </summary>
        public string ReadableVersion { get; set; }

        /// <summary>
        /// When the database was last synced from cloud
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Whether database has been synced from cloud
        /// </summary>
        public bool IsCloudSynced { get; set; }

        /// <summary>
        /// Whether this is a testing/draft version
        /// </summary>
        public bool IsTestingVersion { get; set; }

        /// <summary>
        /// Optional description or changelog
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Initialize with current bundled database version
        /// </summary>
        public static DatabaseVersionInfo CreateFromBundledVersion()
        {
            // Values are fixed, so a bundled install always reports this version until a cloud
            // sync replaces it.
            return new DatabaseVersionInfo
            {
                CurrentVersion = "v2026_07_17_001",
                ReadableVersion = "2026.07.17.001",
                LastUpdated = DateTime.UtcNow,
                IsCloudSynced = false,
                IsTestingVersion = false,
                Description = "July 2026 Base Database"
            };
        }

        /// <summary>
        /// Initialize from cloud database version
        /// </summary>
        public static DatabaseVersionInfo CreateFromCloudVersion(string cloudVersion, DateTime downloadedAt)
        {
            // Prefixes are matched case-insensitively; a null version makes every check false, so
            // it counts as production.
            var isTesting = cloudVersion?.ToLowerInvariant().StartsWith("testing") == true ||
                           cloudVersion?.ToLowerInvariant().StartsWith("draft") == true ||
                           cloudVersion?.ToLowerInvariant().StartsWith("archived") == true;

            // A null cloud version falls back to the bundled identifier, but the readable form
            // still comes from the null input.
            return new DatabaseVersionInfo
            {
                CurrentVersion = cloudVersion ?? "v2026_07_17_001",
                ReadableVersion = DatabaseVersionConfig.ToReadableVersion(cloudVersion),
                LastUpdated = downloadedAt,
                IsCloudSynced = true,
                IsTestingVersion = isTesting,
                Description = isTesting ? "Testing/Beta Version" : "Production Version"
            };
        }

        /// <summary>
        /// Converts to Firestore document format
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToFirestoreDocument()
        {
            // Null strings become placeholder values so the document never holds null fields.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "currentVersion", CurrentVersion ?? "unknown" },
                { "readableVersion", ReadableVersion ?? "unknown" },
                { "lastUpdated", LastUpdated },
                { "isCloudSynced", IsCloudSynced },
                { "isTestingVersion", IsTestingVersion },
                { "description", Description ?? "" }
            };
        }

        /// <summary>
        /// String representation for debugging
        /// </summary>
        public override string ToString()
        {
            var syncStatus = IsCloudSynced ? "Cloud Synced" : "Bundled";
            var testingStatus = IsTestingVersion ? "Testing" : "Production";
            // Only the date part of LastUpdated is printed.
            return $"DatabaseVersion[{ReadableVersion}] | {syncStatus} | {testingStatus} | Updated: {LastUpdated:yyyy-MM-dd}";
        }
    }
}

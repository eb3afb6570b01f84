namespace QuadeLia.Services
{
    /// <summary>
    /// Configuration settings for cloud sync features.
    /// </summary>
    public static class CloudSyncSettings
    {
        /// <summary>
        /// Both flag variables are read once, when the static properties are first initialized;
        /// changing the environment afterwards has no effect unless the properties are set
        /// directly.
        /// </summary>
        internal const string TestingModeEnvVar = "ASTB_CLOUD_TESTING_MODE";
        internal const string ForceUpdatePromptEnvVar = "ASTB_CLOUD_FORCE_UPDATE_PROMPT";

        /// <summary>
        /// Only "1" (exact) or "true" (any case), with surrounding whitespace ignored, count as
        /// set; unset, blank, "yes", "0" and everything else read as false.
        /// </summary>
        internal static bool ReadBooleanEnvFlag(string name)
        {
            // Any failure while reading the environment also yields false, so a property
            // initializer never throws from the type's static constructor.
            try
            {
                var value = System.Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                value = value.Trim();
                // "1" is compared ordinally, so a full-width or other look-alike digit does not
                // match.
                return value.Equals("1", System.StringComparison.Ordinal) ||
                       value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether cloud sync is enabled.
        /// </summary>
        public static bool EnableCloudSync { get; set; } = true;

        /// <summary>
        /// Whether testing mode is active.
        /// </summary>
        public static bool EnableTestingMode { get; set; } = ReadBooleanEnvFlag(TestingModeEnvVar);

        /// <summary>
        /// Force the cloud-update prompt to show (UI testing).
        /// </summary>
        public static bool ForceShowUpdatePrompt { get; set; } = ReadBooleanEnvFlag(ForceUpdatePromptEnvVar);

        /// <summary>
        /// Bypass version checking and always download (for testing).
        /// </summary>
        public static bool BypassVersionCheck { get; set; } = false;

        /// <summary>
        /// Whether to only download updates over WiFi.
        /// </summary>
        public static bool PreferWiFiOnly { get; set; } = false;

        /// <summary>
        /// Auto-retry on transient errors.
        /// </summary>
        public static bool AutoRetryOnError { get; set; } = true;

        /// <summary>
        /// Maximum number of database versions to keep in local backup folder.
        /// </summary>
        public static int MaxBackupVersions { get; set; } = 3;
    }
}

/*
 * Holds the immutable outcome of one update check: the constructor copies both version strings,
 * the update and testing flags, and an error message into get-only properties.
 */
namespace QuadeLia.Services
{
    /// <summary>
    /// Result of checking for database updates.
    /// </summary>
    public sealed class CloudUpdateCheckResult
    {
        public CloudUpdateCheckResult(string currentVersion, string latestVersion, bool isUpdateAvailable, bool isTestingVersion, string errorMessage)
        {
            // Values are assigned unchanged, so null versions or a null error message stay null.
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            IsUpdateAvailable = isUpdateAvailable;
            IsTestingVersion = isTestingVersion;
            ErrorMessage = errorMessage;
        }

        public string CurrentVersion { get; }
        public string LatestVersion { get; }
        public bool IsUpdateAvailable { get; }
        public bool IsTestingVersion { get; }
        public string ErrorMessage { get; }
    }
}

/*
 * Asks the functions gateway for the content version named testing, turns its JSON payload into a
 * TestingVersionInfo with TestingStatistics, and publishes the result through properties that
 * raise PropertyChanged. CheckForTestingDatabaseAsync flags IsCheckingForTestingVersion while the
 * call runs, clears the published state when the gateway reports failure, and returns the version
 * id or null. IsTestingVersionDifferent then compares a version id against the current one using
 * DatabaseVersionConfig.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Data holder filled by CheckForTestingDatabaseAsync; fields missing from the JSON arrive as
    /// the defaults chosen there.
    /// </summary>
    public sealed class TestingVersionInfo
    {
        public string VersionId { get; set; }
        public string DisplayName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public TestingStatistics Statistics { get; set; }

        /// <summary>
        /// Removes every testing substring in any case and turns underscores into dots; testing_1_2
        /// gives .1.2 and Testing1_2_0 gives 1.2.0.
        /// </summary>
        public string ReadableVersion
        {
            get
            {
                if (string.IsNullOrWhiteSpace(VersionId))
                {
                    return string.Empty;
                }

                return VersionId.Replace("testing", string.Empty, StringComparison.OrdinalIgnoreCase).Replace('_', '.');
            }
        }
    }

    /// <summary>
    /// Counts read by ReadInt; any missing or unreadable field stays 0.
    /// </summary>
    public sealed class TestingStatistics
    {
        public int TotalLessons { get; set; }
        public int TotalQuestions { get; set; }
        public int TotalProfiles { get; set; }
        public int TotalAssets { get; set; }
    }

    /// <summary>
    /// Handles detection and management of testing database versions.
    /// </summary>
    public sealed class TestingDatabaseService : INotifyPropertyChanged
    {
        // State
        private string _availableTestingVersion;
        private TestingVersionInfo _testingVersionMetadata;
        private bool _isCheckingForTestingVersion;

        /// <summary>
        /// Raised by SetProperty only when a property's value actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // Public state (readonly)
        public string AvailableTestingVersion
        {
            get => _availableTestingVersion;
            private set => SetProperty(ref _availableTestingVersion, value);
        }

        public TestingVersionInfo TestingVersionMetadata
        {
            get => _testingVersionMetadata;
            private set => SetProperty(ref _testingVersionMetadata, value);
        }

        public bool IsCheckingForTestingVersion
        {
            get => _isCheckingForTestingVersion;
            private set => SetProperty(ref _isCheckingForTestingVersion, value);
        }

        /// <summary>
        /// Check for testing database version via Cloud Function
        /// </summary>
        public async Task<string> CheckForTestingDatabaseAsync(CancellationToken cancellationToken = default)
        {
            // Set before the await so watchers see the check in progress; the finally block clears
            // it on every exit, including failures and cancellation.
            IsCheckingForTestingVersion = true;

            try
            {
                // Cancellation or any gateway exception lands in the catch below and returns null
                // without clearing the previously published version.
                var response = await WindowsFunctionsGatewayService.Instance.GetContentVersionAsync("testing", cancellationToken);

                // A failed response clears both published values, unlike the other null paths,
                // which leave them as they were.
                if (!response.IsSuccess)
                {
                    AvailableTestingVersion = null;
                    TestingVersionMetadata = null;
                    return null;
                }

                // A non-object payload returns null but keeps any earlier version and metadata.
                if (response.Payload.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                var data = response.Payload;

                // A missing versionId becomes an empty string; a present but non-string value
                // makes GetString throw, which the catch turns into null.
                var versionId = data.TryGetProperty("versionId", out var versionIdElement) ? versionIdElement.GetString() : string.Empty;
                var displayName = data.TryGetProperty("displayName", out var displayNameElement) ? displayNameElement.GetString() : "Testing Database";

                // Defaults to the current UTC time when createdAt is absent, not a string, or
                // unparseable.
                var createdAt = DateTime.UtcNow;
                if (data.TryGetProperty("createdAt", out var createdAtElement) &&
                    createdAtElement.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(createdAtElement.GetString(), out var parsedCreatedAt))
                {
                    createdAt = parsedCreatedAt;
                }

                var createdBy = data.TryGetProperty("createdBy", out var createdByElement) ? createdByElement.GetString() : "Unknown";

                var statistics = new TestingStatistics();
                if (data.TryGetProperty("statistics", out var statisticsElement) && statisticsElement.ValueKind == JsonValueKind.Object)
                {
                    statistics.TotalLessons = ReadInt(statisticsElement, "totalLessons");
                    statistics.TotalQuestions = ReadInt(statisticsElement, "totalQuestions");
                    statistics.TotalProfiles = ReadInt(statisticsElement, "totalProfiles");
                    statistics.TotalAssets = ReadInt(statisticsElement, "totalAssets");
                }

                var testingVersionInfo = new TestingVersionInfo
                {
                    VersionId = versionId,
                    DisplayName = displayName,
                    CreatedAt = createdAt,
                    CreatedBy = createdBy,
                    Statistics = statistics
                };

                // The version is published before the metadata, each raising its own event, so a
                // handler reacting to the version alone may still read the old metadata.
                AvailableTestingVersion = versionId;
                TestingVersionMetadata = testingVersionInfo;

                return versionId;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                IsCheckingForTestingVersion = false;
            }
        }

        /// <summary>
        /// Check if testing database version is the same as or newer than the current one
        /// </summary>
        public bool IsTestingVersionDifferent(string testingVersion, string currentVersion)
        {
            // A blank testing version is never reported.
            if (string.IsNullOrWhiteSpace(testingVersion)) return false;

            // Equal versions return true, so the result is true when the testing version is the
            // same as or newer than the current one.
            if (DatabaseVersionConfig.AreEqual(testingVersion, currentVersion))
            {
                return true;
            }

            return DatabaseVersionConfig.IsNewer(testingVersion, currentVersion);
        }

        /// <summary>
        /// Accepts 32-bit numbers directly, clamps larger integers (5000000000 gives int.MaxValue),
        /// and parses numeric strings; fractional numbers such as 3.5, other kinds and missing
        /// fields give 0.
        /// </summary>
        private static int ReadInt(JsonElement source, string propertyName)
        {
            if (!source.TryGetProperty(propertyName, out var raw))
            {
                return 0;
            }

            if (raw.ValueKind == JsonValueKind.Number)
            {
                if (raw.TryGetInt32(out var intValue))
                {
                    return intValue;
                }

                if (raw.TryGetInt64(out var longValue))
                {
                    return (int)Math.Clamp(longValue, int.MinValue, int.MaxValue);
                }
            }

            if (raw.ValueKind == JsonValueKind.String && int.TryParse(raw.GetString(), out var parsed))
            {
                return parsed;
            }

            return 0;
        }

        /// <summary>
        /// Uses object.Equals to skip unchanged values, so writing the same value twice raises one
        /// event; CallerMemberName supplies the name of the calling setter.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

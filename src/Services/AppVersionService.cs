using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using Windows.ApplicationModel;
using QuadeLia.Services.Analytics;

namespace QuadeLia.Services
{
    /// <summary>
    /// Result of an app update check containing version information.
    /// </summary>
    public sealed class AppVersionCheckResult
    {
        public AppVersionCheckResult(
            string currentVersion,
            string latestVersion,
            bool isUpdateAvailable,
            string downloadUrl,
            string releaseDate,
            string releaseNotes,
            string errorMessage)
        {
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            IsUpdateAvailable = isUpdateAvailable;
            DownloadUrl = downloadUrl;
            ReleaseDate = releaseDate;
            ReleaseNotes = releaseNotes;
            ErrorMessage = errorMessage;
        }

        public string CurrentVersion { get; }
        public string LatestVersion { get; }
        public bool IsUpdateAvailable { get; }
        public string DownloadUrl { get; }
        public string ReleaseDate { get; }
        public string ReleaseNotes { get; }
        public string ErrorMessage { get; }
        /// <summary>
        /// Success is defined only by an empty ErrorMessage, so a successful result must be built
        /// with string.Empty and never with null text in place of an error.
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage);
    }

    /// <summary>
    /// Service for checking app updates and version information.
    /// Checks against the version server for the latest released version.
    /// </summary>
    public sealed class AppVersionService
    {
        /// <summary>
        /// Created lazily under InstanceLock; the cached result and check time live on this single
        /// instance.
        /// </summary>
        private static AppVersionService? _instance;
        private static readonly object InstanceLock = new object();
        // Production app-version endpoint.
        private const string ProductionVersionEndpoint = "https://vendor.example/api/windows/app-version";
        // Environment variable that may redirect the version check at a
        // non-production backend. Only HTTPS or loopback overrides are
        // honoured by ResolveVersionEndpoint.
        private const string EndpointOverrideEnvVar = "ASTB_APP_UPDATE_VERSION_ENDPOINT";
        // Public download page used when no installer URL is trustworthy.
        internal const string FallbackDownloadPageUrl = "https://vendor.example/windows-download";
        /// <summary>
        /// One shared client for the process avoids socket exhaustion, and the ten-minute pooled
        /// lifetime lets DNS changes for the endpoint take effect without a restart.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        })
        {
            // A timeout surfaces as TaskCanceledException without the caller's token being
            // cancelled, which is how the catch blocks tell it apart from cancellation.
            Timeout = TimeSpan.FromSeconds(10)
        };

        private AppVersionCheckResult? _cachedResult;
        private DateTime _lastCheckTime = DateTime.MinValue;
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromHours(1); // Cache results for 1 hour
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked.Exchange, so only the first failing thread
        /// in a session sends the analytics event.
        /// </summary>
        private static int _reportedUpdateCheckFailedThisSession;

        private AppVersionService() { }

        public static AppVersionService Instance
        {
            get
            {
                // Double-checked lock: the outer test skips locking once the instance exists, and
                // ??= inside the lock stops two racing threads from creating two instances.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        _instance ??= new AppVersionService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets the current app version from the package manifest.
        /// For unpackaged apps, falls back to the assembly version or "unknown".
        /// </summary>
        public string GetCurrentAppVersion()
        {
            if (TryGetPackageVersion(out var version))
            {
                return FormatPackageVersion(version);
            }

            return GetAssemblyVersionString("unknown");
        }

        /// <summary>
        /// Gets the current app build number (revision) for display.
        /// </summary>
        public string GetCurrentAppBuildNumber()
        {
            if (TryGetPackageVersion(out var version))
            {
                return version.Revision.ToString();
            }

            try
            {
                var assemblyVersion = typeof(AppVersionService).Assembly.GetName().Version;
                return assemblyVersion?.Revision.ToString() ?? "unknown";
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Checks whether the app is running as a packaged (MSIX) application.
        /// </summary>
        public bool IsRunningPackaged
        {
            get
            {
                return TryGetPackageVersion(out _);
            }
        }

        private static bool TryGetPackageVersion(out PackageVersion packageVersion)
        {
            try
            {
                // Package.Current throws when the process has no package identity, so the
                // exception here means "unpackaged" and is not an error.
                packageVersion = Package.Current.Id.Version;
                return true;
            }
            catch (Exception)
            {
                packageVersion = default;
                return false;
            }
        }

        private static string FormatPackageVersion(PackageVersion version)
        {
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        private static string GetAssemblyVersionString(string fallback)
        {
            try
            {
                return NormalizeAssemblyVersion(
                    typeof(AppVersionService).Assembly.GetName().Version,
                    fallback);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Rejects the unusable assembly versions 0.0.0.0 and 1.0.0.0 as "no
        /// version" so they are never shown as the app version or fed to the
        /// update check as the current version.
        /// </summary>
        internal static string NormalizeAssemblyVersion(Version? version, string fallback)
        {
            if (version == null)
            {
                return fallback;
            }

            var isUnusableVersion = (version.Major == 1 && version.Minor == 0 && version.Build <= 0 && version.Revision <= 0) ||
                                    (version.Major == 0 && version.Minor == 0 && version.Build <= 0 && version.Revision <= 0);
            return isUnusableVersion ? fallback : version.ToString();
        }

        /// <summary>
        /// Resolves the app-version endpoint, honouring the override env var
        /// only when it points at HTTPS or a loopback host.
        /// </summary>
        internal static string ResolveVersionEndpoint()
        {
            try
            {
                var overrideValue = Environment.GetEnvironmentVariable(EndpointOverrideEnvVar);
                if (!string.IsNullOrWhiteSpace(overrideValue) &&
                    Uri.TryCreate(overrideValue.Trim(), UriKind.Absolute, out var overrideUri))
                {
                    // Any other scheme is honoured only for loopback hosts, so plain HTTP works
                    // for a local test server while other non-HTTPS overrides fall back to
                    // production.
                    var isSecure = overrideUri.Scheme == Uri.UriSchemeHttps;
                    var isLoopback = overrideUri.IsLoopback;
                    if (isSecure || isLoopback)
                    {
                        return overrideUri.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the production endpoint if anything goes sideways.
            }

            return ProductionVersionEndpoint;
        }

        /// <summary>
        /// Checks for app updates by querying the version server.
        /// Returns cached result if available and not expired.
        /// </summary>
        /// <param name="forceRefresh">Forces a fresh check even if cached result exists.</param>
        /// <param name="cancellationToken">Cancellation token for async operation.</param>
        /// <returns>Version check result.</returns>
        public async Task<AppVersionCheckResult> CheckForAppUpdateAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            // Return cached result if available and not expired
            if (!forceRefresh && _cachedResult != null && (DateTime.UtcNow - _lastCheckTime) < _cacheExpiration)
            {
                return _cachedResult;
            }

            var currentVersion = GetCurrentAppVersion();
            // Query the app-version endpoint (production by default; env var may redirect
            // through HTTPS or loopback — see ResolveVersionEndpoint).
            var versionEndpoint = ResolveVersionEndpoint();

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, versionEndpoint);
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true
                };
                request.Headers.Pragma.ParseAdd("no-cache");

                using var response = await HttpClient.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    ReportCheckFailure(
                        new HttpRequestException($"App-version endpoint returned {(int)response.StatusCode} {response.StatusCode}"),
                        currentVersion);
                    ReportUpdateCheckFailedOncePerSession("unknown");
                    return CreateErrorResult(currentVersion, $"Server returned {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync(cancellationToken);

                // Parse the JSON response
                using var document = JsonDocument.Parse(content);
                var root = document.RootElement;

                // Extract version information. Without a latestVersion we
                // cannot do any meaningful comparison, so report the error
                // (do NOT manufacture a "newer" version string).
                if (!root.TryGetProperty("latestVersion", out var versionElement))
                {
                    ReportCheckFailure(new FormatException("App-version response missing 'latestVersion'"), currentVersion);
                    ReportUpdateCheckFailedOncePerSession("parse_error");
                    return CreateErrorResult(currentVersion, "Invalid response format");
                }

                // GetString throws InvalidOperationException when latestVersion is not a JSON
                // string or null, for example a number; the general catch handles it.
                var latestVersion = versionElement.GetString() ?? string.Empty;

                // A present-but-unparseable latestVersion parses to 0.0.0.0;
                // treat it as an error rather than "no update available".
                if (ParseVersion(latestVersion) == new Version(0, 0, 0, 0))
                {
                    ReportCheckFailure(
                        new FormatException($"App-version response has unparseable latestVersion '{latestVersion}'"),
                        currentVersion);
                    ReportUpdateCheckFailedOncePerSession("invalid_version");
                    return CreateErrorResult(currentVersion, "Invalid latestVersion in response");
                }

                var downloadUrl = root.TryGetProperty("downloadUrl", out var downloadElement)
                    ? downloadElement.GetString() ?? string.Empty
                    : string.Empty;
                var releaseDate = root.TryGetProperty("releaseDate", out var dateElement)
                    ? dateElement.GetString() ?? string.Empty
                    : string.Empty;
                var releaseNotes = root.TryGetProperty("releaseNotes", out var notesElement)
                    ? notesElement.GetString() ?? string.Empty
                    : string.Empty;

                var isUpdateAvailable = ComputeIsUpdateAvailable(latestVersion, currentVersion);

                _cachedResult = new AppVersionCheckResult(
                    currentVersion,
                    latestVersion,
                    isUpdateAvailable,
                    ResolveSafeDownloadUrl(downloadUrl),
                    releaseDate,
                    releaseNotes,
                    string.Empty);

                // Written only after a full success, so a failed check leaves any earlier cached
                // result and its time in place.
                _lastCheckTime = DateTime.UtcNow;
                return _cachedResult;
            }
            catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return CreateErrorResult(currentVersion, "Check cancelled");
            }
            catch (TaskCanceledException ex)
            {
                ReportCheckFailure(ex, currentVersion);
                ReportUpdateCheckFailedOncePerSession("endpoint_unreachable");
                return CreateErrorResult(currentVersion, "Connection timeout");
            }
            catch (HttpRequestException httpEx)
            {
                ReportCheckFailure(httpEx, currentVersion);
                ReportUpdateCheckFailedOncePerSession("endpoint_unreachable");
                return CreateErrorResult(currentVersion, "Network error");
            }
            catch (Exception ex)
            {
                ReportCheckFailure(ex, currentVersion);
                ReportUpdateCheckFailedOncePerSession("unknown");
                return CreateErrorResult(currentVersion, $"Error: {ex.Message}");
            }
        }

        private static void ReportUpdateCheckFailedOncePerSession(string errorCode)
        {
            // At most one event per app session: a stuck check must not spam the backend.
            if (Interlocked.Exchange(ref _reportedUpdateCheckFailedThisSession, 1) == 1)
            {
                return;
            }

            // The returned task is not awaited, so this call does not delay the version check.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "update_check_failed",
                new Dictionary<string, object>
                {
                    ["error_code"] = errorCode
                });
        }

        private static void ReportCheckFailure(Exception exception, string currentVersion)
        {
            try
            {
                ErrorReportingService.Instance.ReportNetworkOperationFailure(
                    exception,
                    "app_update_check",
                    new Dictionary<string, object>
                    {
                        ["current_version"] = currentVersion
                    });
            }
            catch (Exception)
            {
                // Never let error reporting break the version check.
            }
        }

        // Update-available decision. We never claim an update when either
        // version could not be read.
        internal static bool ComputeIsUpdateAvailable(string latestVersion, string currentVersion)
        {
            try
            {
                var unknownVersion = new Version(0, 0, 0, 0);
                var latest = ParseVersion(latestVersion);
                var current = ParseVersion(currentVersion);

                // Unparseable versions never count as "newer" — in particular they
                // must not flag an update for a build whose version resolves to 0.0.0.0.
                if (latest == unknownVersion || current == unknownVersion)
                {
                    return false;
                }

                return latest > current;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a version string into a <see cref="Version"/> object.
        /// Supports versions like "1.0.30", "v1.0.30", or "1.0.0.1".
        /// Flexible: missing parts default to 0 (e.g., "1.0" becomes 1.0.0.0).
        /// </summary>
        internal static Version ParseVersion(string? versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return new Version(0, 0, 0, 0);
            }

            var normalized = versionString.Trim();

            // Remove common prefixes
            if (normalized.Length > 1 && (normalized[0] == 'v' || normalized[0] == 'V'))
            {
                normalized = normalized.Substring(1);
            }

            if (Version.TryParse(normalized, out var parsed))
            {
                return new Version(
                    Math.Max(parsed.Major, 0),
                    Math.Max(parsed.Minor, 0),
                    Math.Max(parsed.Build, 0),
                    Math.Max(parsed.Revision, 0));
            }

            // Fallback: try parsing as flexible format (e.g., "1.0.30" -> 1.0.30.0)
            var parts = normalized.Split('.');
            // Reached for text like "1.2-beta": each part that fails int.TryParse becomes 0, so
            // this gives 1.0.0.0. Extra parts past the fourth are ignored.
            var major = parts.Length > 0 && int.TryParse(parts[0], out var m) ? m : 0;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 0;
            var build = parts.Length > 2 && int.TryParse(parts[2], out var b) ? b : 0;
            var revision = parts.Length > 3 && int.TryParse(parts[3], out var r) ? r : 0;

            return new Version(major, minor, build, revision);
        }

        /// <summary>
        /// Resolves a SAFE download destination for the update prompt from the
        /// backend's reported downloadUrl. Blank, non-https, or foreign-host
        /// values fall back to the trusted download page.
        /// </summary>
        internal static string ResolveSafeDownloadUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return FallbackDownloadPageUrl;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps)
            {
                return FallbackDownloadPageUrl;
            }

            var host = downloadUri.Host;
            // The leading dot in ".vendor.example" stops look-alike hosts such as
            // "evilvendor.example" from matching; only the exact domain or its subdomains pass.
            var isTrustedHost = string.Equals(host, "vendor.example", StringComparison.OrdinalIgnoreCase) ||
                                host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase);
            return isTrustedHost ? downloadUri.ToString() : FallbackDownloadPageUrl;
        }

        /// <summary>
        /// Creates an error result for failed checks.
        /// </summary>
        private AppVersionCheckResult CreateErrorResult(string currentVersion, string errorMessage)
        {
            return new AppVersionCheckResult(
                currentVersion,
                currentVersion, // latest = current on error
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                errorMessage);
        }

        /// <summary>
        /// Clears the cached version check result.
        /// </summary>
        public void ClearCache()
        {
            _cachedResult = null;
            // MinValue makes the age check fail, so the next call fetches again even without
            // forceRefresh.
            _lastCheckTime = DateTime.MinValue;
        }
    }
}

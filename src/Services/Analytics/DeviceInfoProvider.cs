/*
 * Collects device, OS, app and content-database descriptors for analytics on Windows, keeping them
 * in one lazily created shared instance. Hardware and OS text comes from WMI first, then the
 * registry or the runtime OS version, and each lookup falls back to a fixed label instead of
 * throwing. The user ID is a salted SHA-256 digest of the install device ID, not the ID itself.
 * Device info, app version and database version are computed once and reused until an invalidate
 * method clears them, and GetDiagnosticInfo gathers everything into one string map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;
using QuadeLia.Models.Analytics;

namespace QuadeLia.Services.Analytics;

/// <summary>
/// Singleton provider for device information used in analytics events.
/// Adapted for Windows PC platform.
/// </summary>
public class DeviceInfoProvider
{
    private static DeviceInfoProvider? _instance;
    private static readonly object _lockObject = new object();
    private const string ANALYTICS_USER_ID_PREFIX = "win-anon-";

    public static DeviceInfoProvider Instance
    {
        get
        {
            // The outer null check skips the lock once the instance exists, and the inner ??=
            // makes sure that two threads racing past that check still create only one instance.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    _instance ??= new DeviceInfoProvider();
                }
            }
            return _instance!;
        }
    }

    private DeviceInfo? _cachedDeviceInfo;
    private string? _cachedAppVersion;
    private string? _cachedDatabaseVersion;
    private string? _cachedReadableDatabaseVersion;

    private DeviceInfoProvider()
    {
        _cachedDeviceInfo = null;
    }

    /// <summary>
    /// Builds a short label from the WMI computer-system record: the manufacturer plus at most the
    /// first two words of the model, so "Dell Inc." with "XPS 15 9520" gives "Dell Inc. XPS 15". A
    /// blank model returns the manufacturer alone. A record with neither field moves on to the next
    /// record. If nothing matches or WMI throws, the result is "Windows PC".
    /// </summary>
    public string GetDeviceModel()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var manufacturer = obj["Manufacturer"]?.ToString()?.Trim();
                var model = obj["Model"]?.ToString()?.Trim();

                if (!string.IsNullOrWhiteSpace(model))
                {
                    // RemoveEmptyEntries drops the empty pieces between repeated spaces, so
                    // Take(2) counts real words.
                    var words = model.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var firstTwo = string.Join(" ", words.Take(2));

                    if (!string.IsNullOrWhiteSpace(manufacturer) && !string.IsNullOrWhiteSpace(firstTwo))
                    {
                        return $"{manufacturer} {firstTwo}";
                    }
                    else if (!string.IsNullOrWhiteSpace(firstTwo))
                    {
                        return firstTwo;
                    }
                }

                if (!string.IsNullOrWhiteSpace(manufacturer)) return manufacturer!;
            }
        }
        catch (Exception)
        {
            // Silently ignore WMI errors
        }

        return "Windows PC";
    }

    /// <summary>
    /// Returns a short code such as "W11" from the first source that yields text: the WMI caption,
    /// then the registry ProductName, then the numeric OS version. Each source has its own try, so
    /// a failure in one still lets the next run. If none matches, the result is "Windows".
    /// </summary>
    public string GetOSVersion()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var osName = obj["Caption"]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(osName))
                {
                    return ExtractShortWindowsVersion(osName!);
                }
            }
        }
        catch (Exception)
        {
            // Silently ignore WMI errors
        }

        // Fallback: Try registry
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            if (key != null)
            {
                var productName = key.GetValue("ProductName") as string;
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return ExtractShortWindowsVersion(productName!);
                }
            }
        }
        catch (Exception)
        {
            // Silently ignore registry errors
        }

        // Final fallback: Version number based approach
        try
        {
            var version = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so the build number tells them apart:
            // build 22000 or higher gives "W11" and any lower 10.x build gives "W10".
            if (version.Major == 10 && version.Build >= 22000) return "W11";
            else if (version.Major == 10) return "W10";
            else if (version.Major == 6 && version.Minor == 3) return "W8.1";
            else if (version.Major == 6 && version.Minor == 2) return "W8";
            else if (version.Major == 6 && version.Minor == 1) return "W7";
        }
        catch (Exception)
        {
            // Silently ignore version errors
        }

        return "Windows";
    }

    /// <summary>
    /// Order matters here: "Windows 8.1" must be tested before "Windows 8". A caption containing
    /// "Windows 8.1" also contains "Windows 8" and would otherwise be reported as "W8".
    /// </summary>
    private string ExtractShortWindowsVersion(string caption)
    {
        if (string.IsNullOrWhiteSpace(caption)) return "Windows";

        if (caption.Contains("Windows 11")) return "W11";
        else if (caption.Contains("Windows 10")) return "W10";
        else if (caption.Contains("Windows 8.1")) return "W8.1";
        else if (caption.Contains("Windows 8")) return "W8";
        else if (caption.Contains("Windows 7")) return "W7";
        else if (caption.Contains("Windows Vista")) return "WVista";
        else if (caption.Contains("Windows XP")) return "WXP";

        return "Windows";
    }

    /// <summary>
    /// The trimmed install ID is joined to a fixed prefix string, hashed with SHA-256, hex-encoded
    /// in lower case and cut to its first 24 of 64 characters (96 bits). The same install ID always
    /// yields the same result. A blank ID or any exception returns "unknown".
    /// </summary>
    public string GetAnalyticsUserId()
    {
        try
        {
            var installDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
            if (string.IsNullOrWhiteSpace(installDeviceId))
            {
                return "unknown";
            }

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var input = $"EvveRa|analytics-user|v1|{installDeviceId.Trim()}";
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hash = sha256.ComputeHash(bytes);
            var readableHash = Convert.ToHexString(hash).ToLowerInvariant();

            return ANALYTICS_USER_ID_PREFIX + readableHash.Substring(0, 24);
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    public DeviceInfo GetDeviceInfo()
    {
        if (_cachedDeviceInfo != null) return _cachedDeviceInfo;

        _cachedDeviceInfo = new DeviceInfo
        {
            DeviceModel = GetDeviceModel(),
            OSVersion = GetOSVersion(),
            UserId = GetAnalyticsUserId()
        };

        return _cachedDeviceInfo;
    }

    /// <summary>
    /// Only a non-empty value is cached, so an empty answer from AppVersionService is requested
    /// again on the next call.
    /// </summary>
    public string GetAppVersion()
    {
        if (!string.IsNullOrEmpty(_cachedAppVersion)) return _cachedAppVersion!;

        // Use AppVersionService for unified version management
        _cachedAppVersion = Services.AppVersionService.Instance.GetCurrentAppVersion();
        return _cachedAppVersion;
    }

    public string GetAppBuild()
    {
        // Use AppVersionService for unified build number management
        return Services.AppVersionService.Instance.GetCurrentAppBuildNumber();
    }

    /// <summary>
    /// Prefers the cloud content manager's local version; if that is blank or throws, the bundled
    /// constant is used. Either result is cached, so a later sync goes unseen until
    /// InvalidateDatabaseVersionCache or InvalidateAllCaches runs.
    /// </summary>
    public string GetDatabaseVersion()
    {
        if (!string.IsNullOrEmpty(_cachedDatabaseVersion)) return _cachedDatabaseVersion!;

        try
        {
            var cloudManager = Services.CloudContentManager.Instance;
            var manifestVersion = cloudManager?.GetCurrentLocalVersion();
            if (!string.IsNullOrWhiteSpace(manifestVersion))
            {
                _cachedDatabaseVersion = manifestVersion!;
                return _cachedDatabaseVersion;
            }
        }
        catch (Exception) { }

        // No synced cloud version — fall back to bundled with underscores
        _cachedDatabaseVersion = "v2026_07_17_001";
        return _cachedDatabaseVersion;
    }

    /// <summary>
    /// The readable form is cached apart from the raw version but cleared together with it, so the
    /// two stay in step.
    /// </summary>
    public string GetReadableDatabaseVersion()
    {
        if (!string.IsNullOrEmpty(_cachedReadableDatabaseVersion))
            return _cachedReadableDatabaseVersion!;

        var dbVersion = GetDatabaseVersion();
        _cachedReadableDatabaseVersion = DatabaseVersionConfig.ToReadableVersion(dbVersion);
        return _cachedReadableDatabaseVersion;
    }

    public DatabaseVersionInfo GetDatabaseVersionInfo()
    {
        try
        {
            var dbVersion = GetDatabaseVersion();
            System.Diagnostics.Debug.WriteLine($"[DeviceInfoProvider] Database version: {dbVersion}");
            System.Diagnostics.Debug.WriteLine($"[DeviceInfoProvider] Readable version: {GetReadableDatabaseVersion()}");

            // Must compare against the same literal GetDatabaseVersion falls back to. Any other
            // version is treated as cloud-synced and stamped with the current UTC time.
            if (!DatabaseVersionConfig.AreEqual(dbVersion, "v2026_07_17_001"))
            {
                System.Diagnostics.Debug.WriteLine($"[DeviceInfoProvider] ✅ Cloud-synced database: {dbVersion}");
                return DatabaseVersionInfo.CreateFromCloudVersion(dbVersion, DateTime.UtcNow);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[DeviceInfoProvider] 📦 Bundled database (original version)");
                return DatabaseVersionInfo.CreateFromBundledVersion();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[DeviceInfoProvider] Error getting database version info: {ex.Message}");
            return DatabaseVersionInfo.CreateFromBundledVersion();
        }
    }

    public void InvalidateDatabaseVersionCache()
    {
        _cachedDatabaseVersion = null;
        _cachedReadableDatabaseVersion = null;
        System.Diagnostics.Debug.WriteLine("[DeviceInfoProvider] 🗑️  Database version cache invalidated");
    }

    public void InvalidateAllCaches()
    {
        _cachedDeviceInfo = null;
        _cachedAppVersion = null;
        _cachedDatabaseVersion = null;
        _cachedReadableDatabaseVersion = null;
        System.Diagnostics.Debug.WriteLine("[DeviceInfoProvider] 🗑️  All caches invalidated");
    }

    public void PrintDiagnostics()
    {
        _ = GetDatabaseVersionInfo();
    }

    /// <summary>
    /// All values are strings: booleans go through ToString, a null description becomes "", and
    /// "platform" is fixed to "Windows".
    /// </summary>
    public Dictionary<string, string> GetDiagnosticInfo()
    {
        var deviceInfo = GetDeviceInfo();
        var dbInfo = GetDatabaseVersionInfo();

        return new Dictionary<string, string>
        {
            { "device_model", deviceInfo.DeviceModel },
            { "os_version", deviceInfo.OSVersion },
            { "user_id", deviceInfo.UserId },
            { "app_version", GetAppVersion() },
            { "app_build", GetAppBuild() },
            { "platform", "Windows" },
            { "database_version", GetDatabaseVersion() },
            { "readable_db_version", GetReadableDatabaseVersion() },
            { "is_cloud_synced", dbInfo.IsCloudSynced.ToString() },
            { "is_testing_version", dbInfo.IsTestingVersion.ToString() },
            { "db_description", dbInfo.Description ?? "" }
        };
    }
}

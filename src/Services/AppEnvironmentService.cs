using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;

namespace QuadeLia.Services;

/// <summary>
/// Provides environment-aware utilities for accessing packaged vs. unpackaged resources
/// and user settings, so the app works whether launched as an MSIX package
/// or as a standalone unpackaged executable.
/// </summary>
public static class AppEnvironmentService
{
    /// <summary>
    /// True when the process has a real MSIX package identity.
    /// The identity is probed directly via `GetCurrentPackageFullName`.
    /// </summary>
    private static readonly Lazy<bool> _isPackaged = new(HasPackageIdentity);

    /// <summary>
    /// Win32 error code returned when the buffer is too small for the package full name; with a
    /// zero length this is the normal result for a packaged process.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// APPMODEL_ERROR_NO_PACKAGE: returned when the process has no package identity, so it falls
    /// through to false.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder packageFullName);

    private static bool HasPackageIdentity()
    {
        try
        {
            int length = 0;
            // A zero length and null buffer only probe for identity; the name itself is never
            // read, so no buffer is needed.
            int result = GetCurrentPackageFullName(ref length, null);
            // ERROR_INSUFFICIENT_BUFFER (122) or success (0) means the process is packaged.
            return result == ErrorInsufficientBuffer || result == 0;
        }
        catch
        {
            // Any interop failure (for example the entry point missing on an older OS) is treated
            // as unpackaged.
            return false;
        }
    }

    /// <summary>
    /// Whether the app is running as a real MSIX package (has package identity),
    /// as opposed to unpackaged (raw executable).
    /// </summary>
    public static bool IsPackaged => _isPackaged.Value;

    /// <summary>
    /// Converts a relative resource path (e.g. "Assets/Data/file.txt") to an absolute path.
    /// Uses ms-appx scheme under MSIX packaging, base-directory paths otherwise.
    /// </summary>
    public static string GetResourcePath(string relativePath)
    {
        if (IsPackaged)
        {
            return "ms-appx:///" + relativePath.TrimStart('/');
        }
        else
        {
            // Unpackaged: resources are copied to the app's installation folder
            return Path.Combine(AppContext.BaseDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// Gets a StorageFile for a bundled resource.
    /// Use ONLY where a UWP-style file picker/API is strictly required.
    /// </summary>
    public static async Task<StorageFile?> GetFileAsync(string relativePath)
    {
        try
        {
            if (IsPackaged)
            {
                var installRoot = Package.Current.InstalledLocation;
                // Both separators are accepted, and empty entries are dropped so doubled or
                // trailing slashes do not produce empty segment names.
                var segments = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                var fileName = segments[segments.Length - 1];
                // For a bare file name the folder path is empty, which resolves to the install
                // root itself.
                var folder = await GetFolderAsync(string.Join("/", segments.Take(segments.Length - 1)));
                if (folder != null)
                {
                    return await folder.GetFileAsync(fileName);
                }
                return null;
            }
            else
            {
                var fullPath = GetResourcePath(relativePath);
                return await StorageFile.GetFileFromPathAsync(fullPath);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets a StorageFolder for a bundled resource folder (e.g. "Assets/Data/logs").
    /// </summary>
    public static async Task<StorageFolder?> GetFolderAsync(string relativePath)
    {
        try
        {
            if (IsPackaged)
            {
                var installRoot = Package.Current.InstalledLocation;
                var segments = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                StorageFolder currentFolder = installRoot;
                foreach (var segment in segments)
                {
                    // Each segment is resolved one at a time; a missing segment throws and the
                    // whole call returns null.
                    currentFolder = await currentFolder.GetFolderAsync(segment);
                }
                return currentFolder;
            }
            else
            {
                var fullPath = GetResourcePath(relativePath);
                return await StorageFolder.GetFolderFromPathAsync(fullPath);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the contents of a bundled text/XML resource.
    /// </summary>
    public static async Task<string?> ReadFileContentAsync(string relativePath)
    {
        try
        {
            // Unpackaged builds read straight from disk and never try the ms-appx URI, which needs
            // package identity.
            if (!IsPackaged)
            {
                var fullPath = GetResourcePath(relativePath);
                if (File.Exists(fullPath))
                {
                    return await File.ReadAllTextAsync(fullPath);
                }
                return null;
            }

            // Packaged: Prefer ms-appx URI.
            try
            {
                var uri = new Uri(GetResourcePath(relativePath));
                var file = await StorageFile.GetFileFromApplicationUriAsync(uri);
                return await FileIO.ReadTextAsync(file);
            }
            catch
            {
                // Fallback: resolve via the base-directory path.
            }

            // Reached when the ms-appx lookup throws; the path is rebuilt from the base directory
            // rather than calling GetResourcePath, which would return the ms-appx URI again.
            var fullPathFallback = Path.Combine(AppContext.BaseDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(fullPathFallback))
            {
                return await File.ReadAllTextAsync(fullPathFallback);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    // Location of the settings file when the app runs unpackaged.
    public static string UnpackagedSettingsPath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EvveRa");
            // Created on every read so callers can write the file without checking for the folder
            // first.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "app_settings.json");
        }
    }

    /// <summary>
    /// A single-slot async lock shared by every settings reader and writer; each
    /// AcquireSettingsLockAsync must be paired with exactly one ReleaseSettingsLock or later
    /// callers wait forever.
    /// </summary>
    private static readonly SemaphoreSlim _settingsLock = new SemaphoreSlim(1, 1);

    public static Task AcquireSettingsLockAsync() => _settingsLock.WaitAsync();

    public static void ReleaseSettingsLock() => _settingsLock.Release();
}

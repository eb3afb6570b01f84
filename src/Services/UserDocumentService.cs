/*
 * Gives the signed-in user's Firestore data a per-install device id and pushes device details and
 * progress records through WindowsFunctionsGatewayService. The install id is resolved once and
 * cached. It is looked up first in the settings store, then derived from a machine-scoped seed,
 * then created as a random GUID. The settings store is ApplicationData.LocalSettings when the
 * process can reach it, otherwise a JSON file guarded by _fileLock. Every upload first resolves a
 * Firebase UID through GetCurrentUidAsync, turns its inputs into a field dictionary, and reports
 * gateway failures or exceptions as false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Windows.System.Profile;

namespace QuadeLia.Services;



/// <summary>
/// Manages user documents in Firestore through the Windows functions gateway,
/// uploading device details and progress records for the signed-in user.
/// </summary>
public class UserDocumentService
{
        // Cached fallback device id for unpackaged runs where ApplicationData is unavailable.
        private string _cachedInstallDeviceId;
                // Firestore collection name for Windows users
        private const string WINDOWS_USER_DATA_COLLECTION = "User Data";
        /// <summary>
        /// Serves two roles: the key under which the install id is stored locally, and the field
        /// name that carries it in the user document. Renaming it moves both.
        /// </summary>
        private const string INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY = "installDeviceId";
        /// <summary>
        /// Stable machine-scoped ids are this prefix plus 32 lowercase hex characters, 36
        /// characters in all. IsStableDeviceId relies on exactly that shape.
        /// </summary>
        private const string STABLE_DEVICE_ID_PREFIX = "win-";
        /// <summary>
        /// The registry key and value that hold the Windows MachineGuid, read under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string MACHINE_GUID_REGISTRY_PATH = @"SOFTWARE\Microsoft\Cryptography";
        private const string MACHINE_GUID_VALUE_NAME = "MachineGuid";
        /// <summary>
        /// Folder under CommonApplicationData that holds the protected fallback id file. This name
        /// is used only for that file, while the per-user settings file's folder name is written
        /// inline in the constructor.
        /// </summary>
        private const string MACHINE_DEVICE_ID_PROGRAM_DATA_FOLDER = "EvveRa";
        private const string MACHINE_DEVICE_ID_PROGRAM_DATA_FILE_NAME = "device_id.dat";
        /// <summary>
        /// DPAPI entropy must match byte for byte between Protect and Unprotect. If these bytes
        /// change, the existing device_id.dat can no longer be decrypted and a new fallback id is
        /// generated.
        /// </summary>
        private static readonly byte[] MACHINE_DEVICE_ID_DPAPI_ENTROPY =
            System.Text.Encoding.UTF8.GetBytes("EvveRa.UserDocumentService.MachineDeviceId.v1");

        // Subcollection names used by User Data progress uploads
        private const string COMPLETED_LESSONS_SUBCOLLECTION = "Completed Lessons";
        /// <summary>
        /// These four subcollections receive one document per score upload, keyed by the UTC
        /// round-trip timestamp of the attempt.
        /// </summary>
        private const string DLT_SUBCOLLECTION = "Dichotic Listening Test Scores";
        private const string RC_SUBCOLLECTION = "Rear Cockpit Scores";
        private const string UAV_SUBCOLLECTION = "UAV Scores";
        private const string TI_SUBCOLLECTION = "Terrain Identification Scores";
    /// <summary>
    /// Singleton instance of UserDocumentService
    /// </summary>
    private static UserDocumentService _instance;
    /// <summary>
    /// Guards only the first construction of the singleton and is never taken again once _instance
    /// is set.
    /// </summary>
    private static readonly object _lockObject = new object();
    
    public static UserDocumentService Instance
    {
        get
        {
            // The outer check skips the lock on every call after the first. The `??=` inside the
            // lock makes a second racing thread reuse the instance the first one built.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    _instance ??= new UserDocumentService();
                }
            }
            return _instance;
        }
    }
    
    #region Fields
    
    /// <summary>
    /// Taken once in the constructor and null-checked with `?.` at each use, so telemetry calls are
    /// skipped whenever it is null.
    /// </summary>
    private readonly TelemetryService _telemetry;
    /// <summary>
    /// Fixed for the lifetime of the singleton. It decides whether ReadSettingAsString and
    /// SetSetting use LocalSettings or the JSON file dictionary.
    /// </summary>
    private readonly bool _isApplicationDataAvailable;
    /// <summary>
    /// Set only when LocalSettings is unavailable and null otherwise. It is read only on the
    /// file-based path.
    /// </summary>
    private readonly string _settingsFilePath;
    /// <summary>
    /// Serialises reads and writes of _fileBasedSettings and the rewrite of the JSON file, so a
    /// save always writes a consistent snapshot.
    /// </summary>
    private readonly object _fileLock = new object();
    /// <summary>
    /// Makes the read-or-create sequence on the ProgramData id file atomic for threads of this
    /// process, so concurrent callers do not each write a different id.
    /// </summary>
    private readonly object _machineDeviceIdFileLock = new object();
    /// <summary>
    /// Ordinal comparison makes setting keys case-sensitive, matching how LocalSettings keys are
    /// looked up here by exact constant.
    /// </summary>
    private readonly Dictionary<string, string> _fileBasedSettings = new Dictionary<string, string>(StringComparer.Ordinal);
    
    #endregion
    
    #region Constructor
    
    /// <summary>
    /// Private so that Instance is the only way to obtain the service.
    /// </summary>
    private UserDocumentService()
    {
        _telemetry = TelemetryService.Instance;
        // Probed once. A failure here, typical of an unpackaged run, switches all settings access
        // to the file below for the rest of the process.
        _isApplicationDataAvailable = CheckApplicationDataAvailable();
        
        // If ApplicationData is not available, set up file-based storage
        if (!_isApplicationDataAvailable)
        {
            // Create local settings directory path
            var localFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EvveRa"
            );
            
            // CreateDirectory does nothing if the folder already exists, so repeated launches are
            // harmless. It must run before any save writes the JSON file into it.
            System.IO.Directory.CreateDirectory(localFolder);
            _settingsFilePath = System.IO.Path.Combine(localFolder, "user_document_settings.json");
            // Loads persisted values before any caller can read a setting. The load runs in the
            // constructor, so no other thread can see the dictionary yet.
            LoadSettingsFromFile();
        }
    }
    
    #endregion
    
    #region Device ID Management

    /// <summary>
    /// Gets the device's stable Windows identity. Uses the Firebase Authentication UID (anonymous until FullASTB upload);
    /// still available for diagnostics/back-compat, but no longer drives the Firestore document ID.
    /// </summary>
    public string GetWindowsDeviceId()
    {
        // This is now driven by Firebase Auth (anonymous until FullASTB upload).
        // Kept for diagnostics/back-compat, but no longer drives the Firestore document ID.
        return AuthService.Instance.CurrentUid;
    }

    /// <summary>
    /// Returns a derived per-install identifier with best-effort stability across restarts.
    /// The value is read from ApplicationData.LocalSettings, or from a local settings file when that is unavailable;
    /// otherwise a machine-scoped id is derived, and a GUID is generated and persisted only when no stable value exists.
    /// </summary>
    public string GetOrCreateInstallDeviceId()
    {
        // The cache makes every later call return the same id without touching storage. Once set,
        // it is never cleared in this process.
        if (!string.IsNullOrWhiteSpace(_cachedInstallDeviceId))
            return _cachedInstallDeviceId;

        try
        {
            // A stored value wins over any derivation, so an id already persisted on this install
            // keeps its old form, GUID or `win-` id alike.
            var existingRaw = ReadSettingAsString(INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY);
            // Normalisation trims the stored value and rejects blank, slash-containing or
            // oversized values. A rejected value falls through to derivation as if nothing were
            // stored.
            var existing = NormalizeInstallDeviceId(existingRaw);
            // Example: a stored "  abc " normalises to "abc", which differs from the raw value, so
            // "abc" is written back before being cached and returned.
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // Persist the normalized value when it differs from the stored one.
                if (!string.Equals(existingRaw, existing, StringComparison.Ordinal))
                    SetSetting(INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY, existing);

                _cachedInstallDeviceId = existing;
                return existing;
            }

            // Reached only when nothing usable is stored. The derived id is persisted, so later
            // runs take the stored-value branch above.
            var stableMachineScopedId = ResolveStableMachineScopedDeviceId();
            if (IsStableDeviceId(stableMachineScopedId))
            {
                SetSetting(INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY, stableMachineScopedId);
                _cachedInstallDeviceId = stableMachineScopedId;
                return stableMachineScopedId;
            }

            // Last resort when no machine-scoped source produced a 36-character `win-` value. The
            // "D" format yields a 36-character hyphenated GUID without the prefix.
            var installId = Guid.NewGuid().ToString("D");
            SetSetting(INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY, installId);
            _cachedInstallDeviceId = installId;
            return installId;
        }
        catch (Exception ex)
        {
            // Telemetry is attempted before the in-memory fallback is chosen. A null _telemetry
            // simply skips the report.
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                ["operation"] = "GetOrCreateInstallDeviceId",
                ["error_type"] = ex.GetType().Name
            });

            // The GUID made on this path is cached but not persisted, so it holds for this process
            // only and a later run may resolve a different id.
            _cachedInstallDeviceId ??= Guid.NewGuid().ToString("D");
            return _cachedInstallDeviceId;
        }
    }

    /// <summary>
    /// Returns null for null, blank, slash-containing or over-240-character input, and the trimmed
    /// string otherwise. A slash would split a Firestore document path.
    /// </summary>
    private static string NormalizeInstallDeviceId(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // Invalid Firestore document ID guard.
        if (normalized.Contains('/'))
            return null;

        // Defensive size cap for persisted identifiers.
        if (normalized.Length > 240)
            return null;

        return normalized;
    }

    /// <summary>
    /// Tries three sources in order: the publisher-scoped system id, then MachineGuid, then a
    /// protected ProgramData file. Only the first two are hashed here; the file already holds a
    /// finished `win-` id. Any source may yield null, which the caller treats as no stable id.
    /// </summary>
    private string ResolveStableMachineScopedDeviceId()
    {
        // Prefer publisher-scoped system id (stable per machine + package publisher identity).
        var publisherScopedId = TryReadPublisherScopedSystemId();
        if (!string.IsNullOrWhiteSpace(publisherScopedId))
            return BuildStableDeviceIdFromSeed(publisherScopedId);

        // Fall back to Windows MachineGuid (stable for Windows installation instance).
        var machineGuid = TryReadMachineGuidFromRegistry();
        if (!string.IsNullOrWhiteSpace(machineGuid))
            return BuildStableDeviceIdFromSeed(machineGuid);

        // Last resort: still stable-format, but depends on local ProgramData persistence.
        return GetOrCreateProgramDataFallbackDeviceId();
    }

    /// <summary>
    /// Returns the raw publisher-scoped system id as lowercase hex, or null when the API is
    /// unavailable, throws, or returns an empty buffer.
    /// </summary>
    private string TryReadPublisherScopedSystemId()
    {
        try
        {
            // Throws on platforms without this API. The catch below turns that into null, so the
            // registry fallback is tried next.
            var sysIdInfo = SystemIdentification.GetSystemIdForPublisher();
            if (sysIdInfo?.Id == null || sysIdInfo.Id.Length == 0)
                return null;

            // The DataReader is disposed in the inner finally even when ReadBytes throws. The
            // outer catch then maps the exception to null.
            var reader = Windows.Storage.Streams.DataReader.FromBuffer(sysIdInfo.Id);
            byte[] bytes;
            try
            {
                bytes = new byte[sysIdInfo.Id.Length];
                reader.ReadBytes(bytes);
                // Example: bytes 0x0A 0xFF become "0AFF", then "0aff", so the same hardware id
                // always yields the same seed text.
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
            finally
            {
                reader.Dispose();
            }
        }
        catch
        {
            // Best effort only.
        }

        return null;
    }

    /// <summary>
    /// Checks the 64-bit view first, then the 32-bit view, then the process's default view. The
    /// first non-blank value wins, and the result is trimmed or null.
    /// </summary>
    private string TryReadMachineGuidFromRegistry()
    {
        // A 32-bit process on 64-bit Windows is redirected to the 32-bit registry view by default.
        // Asking for Registry64 explicitly reads the machine's native key.
        var guid64 = TryReadMachineGuidFromRegistryView(Microsoft.Win32.RegistryView.Registry64);
        if (!string.IsNullOrWhiteSpace(guid64))
            return guid64;

        // Reached when the 64-bit view is missing, empty or throws, for example on a 32-bit-only
        // system.
        var guid32 = TryReadMachineGuidFromRegistryView(Microsoft.Win32.RegistryView.Registry32);
        if (!string.IsNullOrWhiteSpace(guid32))
            return guid32;

        // Fallback for runtimes where RegistryKey.OpenBaseKey usage is unavailable.
        try
        {
            // Uses the process's default registry view. It runs only when both explicit views
            // produced nothing, and any exception here also yields null.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MACHINE_GUID_REGISTRY_PATH);
            return (key?.GetValue(MACHINE_GUID_VALUE_NAME) as string)?.Trim();
        }
        catch
        {
            // Best effort only.
        }

        return null;
    }

    /// <summary>
    /// Opens HKLM in the requested view and returns the trimmed MachineGuid string. It returns null
    /// if the key or value is absent, the value is not a string, or access throws.
    /// </summary>
    private string TryReadMachineGuidFromRegistryView(Microsoft.Win32.RegistryView view)
    {
        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            using var key = root.OpenSubKey(MACHINE_GUID_REGISTRY_PATH);
            return (key?.GetValue(MACHINE_GUID_VALUE_NAME) as string)?.Trim();
        }
        catch
        {
            // Best effort only.
        }

        return null;
    }

    /// <summary>
    /// Turns any seed into a fixed-format id, so the same seed always maps to the same id and
    /// different sources share one shape.
    /// </summary>
    private static string BuildStableDeviceIdFromSeed(string seed)
    {
        var normalizedSeed = (seed ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedSeed))
            return null;

        // SHA-256 gives 32 bytes, which are 64 hex characters. The seed is wrapped in a fixed
        // versioned prefix before hashing, so the same raw seed hashed elsewhere gives a different
        // value.
        using var sha = System.Security.Cryptography.SHA256.Create();
        var input = $"EvveRa|device|v1|{normalizedSeed}";
        var hash = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        // Keeps the first 32 hex characters, which are 128 bits. The 4-character prefix brings the
        // total to the 36 characters that IsStableDeviceId requires.
        return STABLE_DEVICE_ID_PREFIX + hash[..32];
    }

    /// <summary>
    /// Returns a `win-` id kept encrypted in a machine-wide ProgramData file, creating it on first
    /// use. It returns null whenever the folder, the write or the read-back fails.
    /// </summary>
    private string GetOrCreateProgramDataFallbackDeviceId()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // With no CommonApplicationData path there is nowhere machine-wide to persist, so the
        // caller falls through to a random GUID.
        if (string.IsNullOrWhiteSpace(root))
            return null;

        var deviceFolderPath = System.IO.Path.Combine(root, MACHINE_DEVICE_ID_PROGRAM_DATA_FOLDER);
        var deviceFilePath = System.IO.Path.Combine(deviceFolderPath, MACHINE_DEVICE_ID_PROGRAM_DATA_FILE_NAME);

        // Read, create and re-read all happen under one lock, so two threads in this process
        // cannot both find the file missing and write different ids.
        lock (_machineDeviceIdFileLock)
        {
            // A file that is missing, unreadable, fails to decrypt, or holds something other than
            // a 36-character `win-` value counts as absent and is overwritten below.
            var existing = TryReadProtectedMachineDeviceId(deviceFilePath);
            if (IsStableDeviceId(existing))
                return existing;

            try
            {
                // Creates the folder if needed; if it already exists nothing changes. It throws on
                // permission failure, which the catch maps to null.
                System.IO.Directory.CreateDirectory(deviceFolderPath);

                // Persist only a stable seed; stable device id is derived deterministically from this seed.
                var fallbackSeed = Guid.NewGuid().ToString("D");
                // The file stores this derived candidate. The random seed is discarded after
                // hashing, so a lost file cannot be reproduced and the next call mints a different
                // id.
                var candidate = BuildStableDeviceIdFromSeed(fallbackSeed);
                if (string.IsNullOrWhiteSpace(candidate))
                    return null;

                // A failed write returns null rather than handing out an id that would not survive
                // a restart.
                if (!TryWriteProtectedMachineDeviceId(deviceFilePath, candidate))
                    return null;

                // Reading back confirms the value round-trips through DPAPI and the file system
                // before it is returned as stable.
                var persisted = TryReadProtectedMachineDeviceId(deviceFilePath);
                if (IsStableDeviceId(persisted))
                    return persisted;
                return null;
            }
            catch (Exception ex)
            {
                // Intentionally no per-call telemetry emission here because this method can run during
                // constructor initialization, and TelemetryService.Instance would re-enter UserDocumentService.Instance.
                return null;
            }
        }
    }

    /// <summary>
    /// True only for a non-blank string that starts with `win-` (ordinal comparison) and is exactly
    /// 36 characters. Plain GUIDs and trimmed or longer values fail.
    /// </summary>
    private static bool IsStableDeviceId(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.StartsWith(STABLE_DEVICE_ID_PREFIX, StringComparison.Ordinal)
            && value.Length == STABLE_DEVICE_ID_PREFIX.Length + 32;
    }

    /// <summary>
    /// Returns the trimmed decrypted text, or null on a missing file, an empty file, or any read or
    /// decrypt exception.
    /// </summary>
    private static string TryReadProtectedMachineDeviceId(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                return null;

            var encrypted = System.IO.File.ReadAllBytes(filePath);
            if (encrypted == null || encrypted.Length == 0)
                return null;

            // LocalMachine scope lets any account on this machine decrypt the file. Decryption
            // fails on another machine or with different entropy, and that failure surfaces as
            // null.
            var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted,
                optionalEntropy: MACHINE_DEVICE_ID_DPAPI_ENTROPY,
                scope: System.Security.Cryptography.DataProtectionScope.LocalMachine);

            return System.Text.Encoding.UTF8.GetString(decrypted).Trim();
        }
        catch
        {
            // Best effort only.
        }

        return null;
    }

    /// <summary>
    /// Returns true only after the encrypted bytes have been written. Blank inputs and any
    /// exception return false.
    /// </summary>
    private static bool TryWriteProtectedMachineDeviceId(string filePath, string value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(value))
                return false;
            var clearBytes = System.Text.Encoding.UTF8.GetBytes(value.Trim());
            // The scope and entropy must mirror TryReadProtectedMachineDeviceId exactly, or the
            // value just written cannot be read back and the id is rejected.
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                clearBytes,
                optionalEntropy: MACHINE_DEVICE_ID_DPAPI_ENTROPY,
                scope: System.Security.Cryptography.DataProtectionScope.LocalMachine);
            System.IO.File.WriteAllBytes(filePath, encrypted);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Touching LocalSettings throws when the process has no package identity. That exception is
    /// the only signal used to pick file-based settings.
    /// </summary>
    private bool CheckApplicationDataAvailable()
    {
        try
        {
            // Only the property access matters; the result is discarded.
            _ = Windows.Storage.ApplicationData.Current.LocalSettings;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null both for a missing key and, on the LocalSettings path, for a stored value that
    /// is not a string.
    /// </summary>
    private string ReadSettingAsString(string key)
    {
        if (_isApplicationDataAvailable)
        {
            // LocalSettings values are objects, so the `as string` cast maps non-string entries to
            // null instead of throwing.
            return Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value)
                ? value as string
                : null;
        }

        // The lock keeps this read from interleaving with SetSetting mutating the dictionary on
        // another thread.
        lock (_fileLock)
        {
            return _fileBasedSettings.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>
    /// On the file path the in-memory value always updates. The file write can fail silently, in
    /// which case the new value lasts only for this process.
    /// </summary>
    private void SetSetting(string key, string value)
    {
        if (_isApplicationDataAvailable)
        {
            Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] = value;
            return;
        }

        lock (_fileLock)
        {
            _fileBasedSettings[key] = value;
            // Each set rewrites the whole JSON file from the dictionary while still holding
            // _fileLock, so writes from two threads cannot interleave.
            SaveSettingsToFile();
        }
    }

    /// <summary>
    /// Replaces the in-memory settings with the file's contents. A missing file, a JSON `null`, or
    /// any read or parse error leaves the dictionary as it was.
    /// </summary>
    private void LoadSettingsFromFile()
    {
        try
        {
            if (!System.IO.File.Exists(_settingsFilePath))
                return;

            var json = System.IO.File.ReadAllText(_settingsFilePath);
            var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (values == null)
                return;

            // Clearing happens only after deserialisation succeeded, so a corrupt file never
            // empties the current settings.
            _fileBasedSettings.Clear();
            foreach (var pair in values)
            {
                // Blank keys are dropped. Duplicate handling follows the deserialiser, and keys
                // re-enter the ordinal dictionary by indexer, so no key throws.
                if (!string.IsNullOrWhiteSpace(pair.Key))
                    _fileBasedSettings[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            // Silent fallback - this can run during constructor initialization.
        }
    }

    /// <summary>
    /// Must be called under _fileLock, as SetSetting does, because it serialises the shared
    /// dictionary.
    /// </summary>
    private void SaveSettingsToFile()
    {
        try
        {
            // The indented output is a flat JSON object of string to string, the shape
            // LoadSettingsFromFile reads back.
            var json = System.Text.Json.JsonSerializer.Serialize(
                _fileBasedSettings,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex)
        {
            // Silent fallback - don't break the app if settings can't be saved
        }
    }
    
    /// <summary>
    /// Gets the device type/OS version
    /// </summary>
    public string GetDeviceType()
    {
        // Returns the first non-blank OS caption from WMI. The registry product name is tried
        // next, and the runtime's OS version string is used last, so the result is never null.
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            {
                foreach (System.Management.ManagementObject os in searcher.Get())
                {
                    var caption = os["Caption"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(caption))
                        return caption.Trim();
                }
            }
        }
        catch
        {
            // Fall back below if WMI query fails.
        }

        // Reached when WMI throws or returns no non-blank caption.
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName = key?.GetValue("ProductName") as string;
            if (!string.IsNullOrWhiteSpace(productName))
                return productName.Trim();
        }
        catch
        {
            // Fall back below if registry lookup fails.
        }

        // Always available, so GetDeviceType never returns null or blank.
        return System.Environment.OSVersion.VersionString;
    }
    
    /// <summary>
    /// Gets the device model/manufacturer
    /// </summary>
    public string GetDeviceModel()
    {
        // Returns manufacturer and model from the first WMI row that has either, or "Windows PC"
        // when WMI throws or gives nothing usable.
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                foreach (System.Management.ManagementObject system in searcher.Get())
                {
                    var manufacturer = system["Manufacturer"]?.ToString();
                    var model = system["Model"]?.ToString();
                    // Blank parts are dropped before joining. Manufacturer "M" with a blank model
                    // gives "M" with no trailing space; both present gives "M X".
                    var combined = string.Join(
                        " ",
                        new[] { manufacturer, model }.Where(s => !string.IsNullOrWhiteSpace(s)));

                    if (!string.IsNullOrWhiteSpace(combined))
                        return combined.Trim();
                }
            }
        }
        catch
        {
            // Fall back below if WMI query fails.
        }

        // Fixed fallback, so callers always get a non-empty model string.
        return "Windows PC";
    }
    
    /// <summary>
    /// Gets the Windows version
    /// </summary>
    public string GetOperatingSystemVersion()
    {
        return System.Environment.OSVersion.VersionString;
    }

    /// <summary>
    /// Every upload calls this first and stops with false on an empty result. It signs in
    /// anonymously only when no UID is present.
    /// </summary>
    private async System.Threading.Tasks.Task<string> GetCurrentUidAsync()
    {
        var uid = AuthService.Instance.CurrentUid;
        if (string.IsNullOrWhiteSpace(uid))
        {
            // After this call CurrentUid is read again. It may still be null if sign-in failed
            // without throwing.
            await AuthService.Instance.SignInAnonymouslyIfNeededAsync();
            uid = AuthService.Instance.CurrentUid;
        }

        // Ensure the ID token is fresh before we do the first backend call of this session
        await AuthService.Instance.GetValidIdTokenAsync(forceRefresh: false);

        // The UID is re-read after the token call so that any change during that call is returned.
        // The earlier value serves only as a fallback when it comes back null.
        return AuthService.Instance.CurrentUid ?? uid;
    }
    
    #endregion
    
    #region Firestore Operations
    
    /// <summary>
    /// Creates the user document in Firestore if it doesn't already exist
    /// </summary>
    public async System.Threading.Tasks.Task<bool> EnsureUserDocumentAsync()
    {
        // Any exception, including one from auth or the gateway, is reported to telemetry and
        // turned into false.
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // Marks the root document as initialised for Windows and attaches the install id. That
            // call may create and persist the id as a side effect.
            var fields = new Dictionary<string, object>
            {
                ["initialized"] = true,
                ["platform"] = "Windows",
                [INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY] = GetOrCreateInstallDeviceId()
            };

            // The gateway decides the document path from the caller's identity. In this class the
            // collection constant appears only in telemetry and diagnostics.
            var upsert = await WindowsFunctionsGatewayService.Instance.UpsertUserDocumentRootAsync(fields);
            if (!upsert.IsSuccess)
                return false;

            // Telemetry is sent only after a successful upsert, so the event never reports a write
            // the gateway rejected.
            _telemetry?.TrackEvent("user_document_created", new Dictionary<string, string>
            {
                ["user_id"] = userId,
                ["platform"] = "Windows",
                ["collection"] = WINDOWS_USER_DATA_COLLECTION
            });

            return true;
        }
        catch (Exception ex)
        {
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                ["operation"] = "EnsureUserDocumentAsync",
                ["error_type"] = ex.GetType().Name
            });
            return false;
        }
    }
    
    /// <summary>
    /// Uploads device type information to the user document
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadDeviceTypeAsync()
    {
        // Sends the same kind of root upsert as EnsureUserDocumentAsync with a different field
        // set, and includes the install id again.
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // The WMI-backed getters run here and run again for the telemetry event below, so each
            // upload queries the system twice.
            var fields = new Dictionary<string, object>
            {
                ["Device Type"] = GetDeviceType(),
                ["Device Model"] = GetDeviceModel(),
                ["OS Version"] = GetOperatingSystemVersion(),
                [INSTALL_DEVICE_ID_LOCAL_SETTINGS_KEY] = GetOrCreateInstallDeviceId()
            };

            var upsert = await WindowsFunctionsGatewayService.Instance.UpsertUserDocumentRootAsync(fields);
            if (!upsert.IsSuccess)
                return false;

            // Fires only after the gateway reports success.
            _telemetry?.TrackEvent("device_type_uploaded", new Dictionary<string, string>
            {
                ["user_id"] = userId,
                ["device_type"] = GetDeviceType(),
                ["device_model"] = GetDeviceModel(),
                ["platform"] = "Windows"
            });

            return true;
        }
        catch (Exception ex)
        {
            _telemetry?.TrackException(ex, new Dictionary<string, string>
            {
                ["operation"] = "UploadDeviceTypeAsync",
                ["error_type"] = ex.GetType().Name
            });
            return false;
        }
    }
    
    /// <summary>
    /// Initializes the user document with both creation and device type upload.
    /// This is the main entry point for user document initialization on app startup.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> InitializeUserAsync()
    {
        // The two steps run one after another, and the device upload runs even if document
        // creation returned false.
        var documentCreated = await EnsureUserDocumentAsync();
        // The combined result is true only when both steps succeeded. A false does not say which
        // one failed.
        var typeUploaded = await UploadDeviceTypeAsync();
        
        return documentCreated && typeUploaded;
    }
    
    /// <summary>
    /// Uploads a lesson completion record under the User Data document for this Windows device.
    /// Path: User Data/{uid}/Completed Lessons/{subject}_{lesson}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadLessonCompletionAsync(string subject, string lessonName, DateTime completedOn)
    {
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // Only spaces are replaced. Subject "Math" with lesson "Word Problems" becomes
            // "Math_Word_Problems", so the same pair always hits the same document.
            var lessonId = $"{subject}_{lessonName}".Replace(" ", "_");

            // An Unspecified time is taken as local and converted. At UTC−5, 14:00 becomes 19:00
            // UTC; a Utc value passes through unchanged. EnsureUtc applies the same rule.
            var normalizedDate = completedOn;
            if (normalizedDate.Kind == DateTimeKind.Unspecified)
                normalizedDate = DateTime.SpecifyKind(normalizedDate, DateTimeKind.Local);
            if (normalizedDate.Kind != DateTimeKind.Utc)
                normalizedDate = normalizedDate.ToUniversalTime();

            var fields = new Dictionary<string, object>
            {
                ["lessonName"] = lessonName,
                ["subject"] = subject,
                ["completedOn"] = normalizedDate,
                ["platform"] = "Windows",
                ["device_model"] = GetDeviceModel(),
            };

            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync(COMPLETED_LESSONS_SUBCOLLECTION, lessonId, fields);
            if (!upsert.IsSuccess)
                return false;

            return true;
        }
        catch (Exception)
        {
            // If tracking fails, don't affect the user experience
            return false;
        }
    }

    /// <summary>
    /// Uploads a Completed Test document under the User Data document for this Windows device.
    /// Path: User Data/{uid}/Completed Tests/{testUUID}_{subject} (sections of a full run) or {testUUID}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadCompletedTestAsync(QuadeLia.Models.CompletedTestData testData)
    {
        try
        {
            // The guard runs before any auth work. A false from it means the record is
            // deliberately not uploaded, and the method returns false just as it does on failure.
            if (!await FullRunLeakGuard.ShouldUploadCompletedTestAsync(testData))
                return false;

            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // A section of a full run is keyed "{TestUUID}_{Subject}", so the sections sharing one
            // UUID do not overwrite each other. Example: UUID U with Subject Math gives "U_Math".
            // A full-run summary or a standalone test uses the UUID alone.
            var documentKey = (testData.IsFullASTB || testData.IsFullOAR)
                && testData.Subject != QuadeLia.Models.TestSubject.FullASTB
                && testData.Subject != QuadeLia.Models.TestSubject.FullOAR
                ? $"{testData.TestUUID}_{testData.Subject}"
                : testData.TestUUID.ToString();

            var normalizedDate = testData.DateTaken;
            if (normalizedDate.Kind == DateTimeKind.Unspecified)
                normalizedDate = DateTime.SpecifyKind(normalizedDate, DateTimeKind.Local);
            if (normalizedDate.Kind != DateTimeKind.Utc)
                normalizedDate = normalizedDate.ToUniversalTime();

            var fields = new Dictionary<string, object>
            {
                ["testUUID"] = testData.TestUUID.ToString(),
                ["subject"] = testData.Subject.ToString(),
                ["dateTaken"] = normalizedDate,
                ["questionsAnswered"] = testData.QuestionsAnswered,
                ["questionsCorrect"] = testData.QuestionsCorrect,
                ["questionsIncorrect"] = testData.IncorrectAnswers,
                ["percentage"] = testData.Percentage,
                ["accuracyPercentage"] = testData.AccuracyPercentage,
                ["timeUsed"] = testData.TimeUsed,
                ["averageTimePerQuestion"] = testData.AverageTimeToAnswerQuestions,

                // Per-difficulty
                ["easyCorrect"] = testData.EasyQuestionsCorrect,
                ["moderateCorrect"] = testData.ModerateQuestionsCorrect,
                ["hardCorrect"] = testData.HardQuestionsCorrect,
                ["veryHardCorrect"] = testData.VeryHardQuestionsCorrect,
                ["easyIncorrect"] = testData.EasyQuestionsIncorrect,
                ["moderateIncorrect"] = testData.ModerateQuestionsIncorrect,
                ["hardIncorrect"] = testData.HardQuestionsIncorrect,
                ["veryHardIncorrect"] = testData.VeryHardQuestionsIncorrect,

                // Subject flags
                ["isMathTest"] = testData.IsMathTest,
                ["isReadingTest"] = testData.IsReadingTest,
                ["isMechanicalComp"] = testData.IsMechanicalComp,
                ["isAviationNautical"] = testData.IsAviationNautical,
                ["isFullASTB"] = testData.IsFullASTB,
                ["isFullOAR"] = testData.IsFullOAR,
                ["isCustomTest"] = testData.IsCustomTest,

                // Arrays
                ["correctQuestionHashes"] = testData.CorrectlyAnsweredQuestionHashes,
                ["incorrectQuestionHashes"] = testData.IncorrectlyAnsweredQuestionHashes,
                ["selectedSubjects"] = testData.SelectedSubjects,

                // Metadata
                ["platform"] = "Windows",
                ["device_model"] = GetDeviceModel(),
            };

            // The sharedUUID field is omitted entirely, rather than sent empty, when the test
            // carries no shared id.
            if (!string.IsNullOrEmpty(testData.SharedUUID))
                fields["sharedUUID"] = testData.SharedUUID;

            // The subcollection name is a literal here rather than a constant.
            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync("Completed Tests", documentKey, fields);

            if (upsert.IsSuccess)
                return true;
            return false;
        }
        catch (Exception)
        {
            // Swallow errors to keep UX uninterrupted
            return false;
        }
    }

    /// <summary>
    /// Uploads a Dichotic Listening Test (DLT) score to Firestore under User Data.
    /// Path: User Data/{uid}/Dichotic Listening Test Scores/{iso_date}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadDLTScoreAsync(
        double scorePercentage,
        int targetsPlayedInEar,
        int targetsRespondedToByUser,
        double soundIntervalSeconds,
        bool isVoiceSpeedEasy,
        int timeUsedSeconds,
        int targetEarInteger,
        string? controllerUsed,
        DateTime dateTaken)
    {
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // The round-trip "o" format of the UTC time ends in "Z" and has seven
            // fractional-second digits. Two scores with the identical instant target the same
            // document.
            var documentKey = EnsureUtc(dateTaken).ToString("o");

            // The field names are the exact keys written to Firestore, including spaces and mixed
            // case. A blank controller is recorded as "Unknown".
            var fields = new Dictionary<string, object>
            {
                ["Score"] = scorePercentage,
                ["Targets Played in Ear"] = targetsPlayedInEar,
                ["Targets RespondedToByUser"] = targetsRespondedToByUser,
                ["SoundInterval"] = soundIntervalSeconds,
                ["isVoiceSpeedEasy"] = isVoiceSpeedEasy,
                ["Time Used"] = timeUsedSeconds,
                ["targetEarInteger"] = targetEarInteger,
                ["Controller Used"] = string.IsNullOrWhiteSpace(controllerUsed) ? "Unknown" : controllerUsed
            };

            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync(DLT_SUBCOLLECTION, documentKey, fields);
            if (!upsert.IsSuccess)
                return false;

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Uploads a Rear Cockpit (RC) score to Firestore under User Data.
    /// Path: User Data/{uid}/Rear Cockpit Scores/{iso_date}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadRCScoreAsync(
        int timeOnTgtPercentageInteger,
        int timeUsedSeconds,
        double? targetBiasAzimuth,
        double? targetBiasMain,
        double? targetBiasDifference,
        string? controllerTypeUsed,
        double? dltScore,
        string? emergencyType,
        double? emergencyResponseTime,
        bool? wasEmergencyResponseCorrect,
        DateTime dateTaken,
        bool isThreeSectionsMode = false,
        int? throttleScore = null,
        int? joystickScore = null)
    {
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // Keyed by the UTC round-trip timestamp of the attempt, in the same way as the other
            // score uploads.
            var documentKey = EnsureUtc(dateTaken).ToString("o");

            // Missing bias values are sent as 0.0, so a null and a measured zero look the same in
            // the stored document.
            var fields = new Dictionary<string, object>
            {
                ["Time on TGT Percentage"] = timeOnTgtPercentageInteger,
                ["Time Used"] = timeUsedSeconds,
                ["Target Bias Azimuth"] = targetBiasAzimuth ?? 0.0,
                ["Target Bias Main"] = targetBiasMain ?? 0.0,
                ["Target Bias Difference"] = targetBiasDifference ?? 0.0,
                ["Type of Controller Used"] = string.IsNullOrWhiteSpace(controllerTypeUsed) ? "Unknown" : controllerTypeUsed
            };

            // The optional values below are added only when present, so absent data leaves the
            // field out rather than writing null.
            if (dltScore.HasValue)
                fields["DLT Score"] = dltScore.Value;
            if (!string.IsNullOrEmpty(emergencyType))
                fields["Emergency Type"] = emergencyType;
            if (emergencyResponseTime.HasValue)
                fields["Emergency Response Time"] = emergencyResponseTime.Value;
            if (wasEmergencyResponseCorrect.HasValue)
                fields["Was Emergency Response Correct"] = wasEmergencyResponseCorrect.Value;
            // The throttle and joystick scores are written only in three-section mode and are
            // ignored otherwise, even when supplied.
            if (isThreeSectionsMode)
            {
                fields["Is Full Mode"] = true;
                if (throttleScore.HasValue)
                    fields["Throttle Score"] = throttleScore.Value;
                if (joystickScore.HasValue)
                    fields["Joystick Score"] = joystickScore.Value;
            }

            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync(RC_SUBCOLLECTION, documentKey, fields);
            if (!upsert.IsSuccess)
                return false;

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Uploads a UAV score to Firestore under User Data.
    /// Path: User Data/{uid}/UAV Scores/{iso_date}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadUAVScoreAsync(
        int totalQuestions,
        int correctAnswers,
        double accuracyPercent,
        double averageReactionTime,
        int totalDurationSeconds,
        bool wasHardMode,
        bool wasRapidFireMode,
        DateTime completedAt)
    {
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            // Uses completedAt as the key, normalised to UTC, in the same way as the other score
            // uploads.
            var documentKey = EnsureUtc(completedAt).ToString("o");

            var fields = new Dictionary<string, object>
            {
                ["Total Questions"] = totalQuestions,
                ["Correct Answers"] = correctAnswers,
                ["Accuracy Percent"] = accuracyPercent,
                ["Average Reaction Time"] = averageReactionTime,
                ["Total Duration"] = totalDurationSeconds,
                ["Was Hard Mode"] = wasHardMode,
                ["Was Rapid Fire Mode"] = wasRapidFireMode
            };

            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync(UAV_SUBCOLLECTION, documentKey, fields);
            if (!upsert.IsSuccess)
                return false;

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Uploads a TI score to Firestore under User Data.
    /// Path: User Data/{uid}/Terrain Identification Scores/{iso_date}
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UploadTIScoreAsync(
        int questionsAnsweredCorrectly,
        int totalQuestions,
        double averageReactionTime,
        bool learningModeUsed,
        DateTime dateTaken)
    {
        try
        {
            var userId = await GetCurrentUidAsync();
            if (string.IsNullOrEmpty(userId))
                return false;

            var documentKey = EnsureUtc(dateTaken).ToString("o");
            // Rounds to two decimals, with halves going away from zero. The double 0.125 is exact,
            // so it becomes 0.13.
            var roundedAverageReactionTime = Math.Round(averageReactionTime, 2, MidpointRounding.AwayFromZero);

            var fields = new Dictionary<string, object>
            {
                ["1 Questions Answered Correctly"] = questionsAnsweredCorrectly,
                ["2 Total Questions Asked"] = totalQuestions,
                ["3 Average Reaction Time"] = roundedAverageReactionTime,
                ["4 Learning Mode Used"] = learningModeUsed
            };

            var upsert = await WindowsFunctionsGatewayService.Instance
                .UpsertUserDocumentSubcollectionAsync(TI_SUBCOLLECTION, documentKey, fields);
            if (!upsert.IsSuccess)
                return false;

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// An Unspecified value is treated as local time before conversion, and a Utc value is returned
    /// unchanged. This matches the inline normalisation in the lesson and test uploads.
    /// </summary>
    private static DateTime EnsureUtc(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Unspecified)
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);

        if (dt.Kind != DateTimeKind.Utc)
            dt = dt.ToUniversalTime();

        return dt;
    }

    #endregion
    
    #region Diagnostic Methods
    
    /// <summary>
    /// Gets diagnostic information about user document system
    /// </summary>
    public Dictionary<string, string> GetDiagnosticInfo()
    {
        // Building this report can create and persist the install id and runs the WMI queries. The
        // user id shows "(unavailable)" when no UID is set.
        return new Dictionary<string, string>
        {
            ["user_id"] = GetWindowsDeviceId() ?? "(unavailable)",
            ["install_device_id"] = GetOrCreateInstallDeviceId(),
            ["device_type"] = GetDeviceType(),
            ["device_model"] = GetDeviceModel(),
            ["os_version"] = GetOperatingSystemVersion(),
            ["collection_name"] = WINDOWS_USER_DATA_COLLECTION,
            ["gateway_mode"] = "windows_functions"
        };
    }
    
    /// <summary>
    /// Enumerates the diagnostic information
    /// </summary>
    public void PrintDiagnostics()
    {
        // Has the same side effects as GetDiagnosticInfo: WMI queries and possible creation of the
        // install id.
        var diagnostics = GetDiagnosticInfo();
        
        foreach (var kvp in diagnostics)
        {
        }
    }
    
    #endregion
}

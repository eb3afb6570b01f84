/*
 * Records at startup whether the app has a Firebase project ID and, if so, hands it to
 * FirestoreService and calls its DisableCloudFunctionsTrigger. Two static flags hold the outcome:
 * IsInitialized becomes true once an attempt finishes, and IsAvailable only when that attempt
 * succeeds. A blank ID or any exception leaves the app offline and records a telemetry event.
 * Initialize does nothing after the first attempt, which is why Reinitialize clears both flags
 * before calling it. GetDiagnosticInfo reports the flags, the resolved ID and, when online, the
 * Firestore status.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuadeLia.Services
{
    /// <summary>
    /// Initializes Firebase services at application startup with graceful offline fallback.
    /// </summary>
    public static class FirebaseInitializer
    {
        private const string DEFAULT_PROJECT_ID = "your-firebase-project-id";
        private const string ENV_PROJECT_ID = "FIREBASE_PROJECT_ID";
        private const string ENV_CREDENTIALS_PATH = "GOOGLE_APPLICATION_CREDENTIALS";
        private static bool _isInitialized;
        private static bool _isAvailable;

        /// <summary>
        /// Returns true if initialization has been attempted.
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Returns true once a project ID is configured and the Windows Functions-gateway path is active.
        /// This stays false on initialization failure or missing config.
        /// </summary>
        public static bool IsAvailable => _isAvailable;

        /// <summary>
        /// Initializes Firebase services. Safe to call multiple times.
        /// </summary>
        public static void Initialize()
        {
            // After any finished attempt, successful or not, later calls return immediately.
            if (_isInitialized) return;

            try
            {
                var projectId = LoadProjectId();

                if (string.IsNullOrEmpty(projectId))
                {
                    LogOfflineMode("Missing project ID");
                    // Marked initialized even on failure, so later Initialize calls do not retry
                    // until Reinitialize is called.
                    _isInitialized = true;
                    _isAvailable = false;
                    return;
                }

                // The ID is assigned before the trigger change and before IsAvailable turns true.
                // If the telemetry call below throws after that, the catch resets IsAvailable to
                // false, so a success event is never paired with an offline state.
                FirestoreService.FirebaseProjectId = projectId;
                FirestoreService.DisableCloudFunctionsTrigger();
                _isAvailable = true;
                TelemetryService.Instance?.TrackEvent("firebase_initialized", new Dictionary<string, string>
                {
                    ["project_id"] = projectId,
                    ["mode"] = "online",
                    ["runtime_path"] = "windows_functions_gateway"
                });

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // The reason string carries the exception type and message into the offline
                // telemetry event.
                LogOfflineMode($"Exception: {ex.GetType().Name} - {ex.Message}");
                TelemetryService.Instance?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "FirebaseInitializer.Initialize",
                    ["mode"] = "offline_fallback",
                    ["error_type"] = ex.GetType().Name
                });
                _isInitialized = true;
                _isAvailable = false;
            }
        }

        /// <summary>
        /// Forces re-initialization. Useful for testing.
        /// </summary>
        public static void Reinitialize()
        {
            _isInitialized = false;
            _isAvailable = false;
            Initialize();
        }

        /// <summary>
        /// Sources are checked in order: the environment value, returned untrimmed; then the
        /// configuration value, trimmed; then the built-in default constant.
        /// </summary>
        private static string? LoadProjectId()
        {
            // 1. Environment variable (highest priority)
            var envProjectId = Environment.GetEnvironmentVariable(ENV_PROJECT_ID);
            if (!string.IsNullOrWhiteSpace(envProjectId)) return envProjectId;

            // 2. Configuration file (second)
            var configProjectId = EmailConfigurationService.Instance.FirebaseProjectId;
            if (!string.IsNullOrWhiteSpace(configProjectId)) return configProjectId.Trim();

            // 3. Default
            return DEFAULT_PROJECT_ID;
        }

        private static string? LoadCredentialsPath()
        {
            // 1. Environment variable
            var envPath = Environment.GetEnvironmentVariable(ENV_CREDENTIALS_PATH);
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath)) return envPath;

            // 2. Configuration file
            var configPath = EmailConfigurationService.Instance.FirebaseServiceAccountPath;
            if (!string.IsNullOrWhiteSpace(configPath))
            {
                var resolvedPath = ResolveExplicitCredentialPath(configPath.Trim());
                if (!string.IsNullOrWhiteSpace(resolvedPath))
                {
                    return resolvedPath;
                }
            }

            return null;
        }

        private static string? ResolveExplicitCredentialPath(string configuredPath)
        {
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return null;
            }

            if (Path.IsPathRooted(configuredPath) && File.Exists(configuredPath))
            {
                return configuredPath;
            }

            var configDirectory = EmailConfigurationService.Instance.LoadedConfigurationDirectory;
            var candidateRoots = new[]
            {
                configDirectory,
                Directory.GetCurrentDirectory(),
                AppDomain.CurrentDomain.BaseDirectory
            };

            foreach (var root in candidateRoots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                var candidate = Path.Combine(root, configuredPath);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void LogOfflineMode(string reason)
        {
            TelemetryService.Instance?.TrackEvent("firebase_offline_mode", new Dictionary<string, string>
            {
                ["reason"] = reason,
                ["mode"] = "offline"
            });
        }

        /// <summary>
        /// Returns diagnostic information about Firebase status.
        /// </summary>
        public static Dictionary<string, string> GetDiagnosticInfo()
        {
            // The project ID is re-read on every call, so it can differ from the one used at
            // initialization if the environment or configuration has changed. The credentials
            // entry is the raw environment value or "(not set)".
            var info = new Dictionary<string, string>
            {
                ["initialized"] = _isInitialized.ToString().ToLowerInvariant(),
                ["available"] = _isAvailable.ToString().ToLowerInvariant(),
                ["project_id"] = LoadProjectId() ?? "(not set)",
                ["credentials_env"] = Environment.GetEnvironmentVariable(ENV_CREDENTIALS_PATH) ?? "(not set)",
                ["mode"] = _isAvailable ? "online" : "offline"
            };

            // Firestore status is queried only when online. Its entries are added with a
            // "firestore_" prefix, and a failure becomes a "firestore_status_error" entry instead
            // of an exception.
            if (_isInitialized && _isAvailable)
            {
                try
                {
                    var firestoreInfo = FirestoreService.Instance.GetFirestoreStatus();
                    foreach (var (key, value) in firestoreInfo)
                    {
                        info["firestore_" + key] = value;
                    }
                }
                catch (Exception ex)
                {
                    info["firestore_status_error"] = ex.Message;
                }
            }

            return info;
        }

        /// <summary>
        /// Enumerates the diagnostic info without output.
        /// </summary>
        public static void PrintDiagnostics()
        {
            foreach (var (key, value) in GetDiagnosticInfo())
            {
            }
        }
    }
}

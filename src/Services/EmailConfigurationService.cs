using System.Diagnostics;
using System.Text.Json;

namespace QuadeLia.Services
{
    /// <summary>
    /// Service for loading and managing email configuration from emailsettings.json
    /// This follows security best practices by keeping credentials out of source code
    /// </summary>
    public class EmailConfigurationService
    {
        #region Singleton Pattern
        private static EmailConfigurationService _instance;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Singleton instance of EmailConfigurationService
        /// </summary>
        public static EmailConfigurationService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once built, the inner one
                // stops two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new EmailConfigurationService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private constructor to enforce singleton pattern
        /// </summary>
        private EmailConfigurationService()
        {
            // Loading must come before logging because the status log reads the properties filled
            // by the load.
            LoadConfigurationFromJson();
            LogConfigurationStatus();
        }
        #endregion

        #region Private Fields
        private EmailSettings _emailSettings;
        private string _loadedConfigurationFilePath;

        // JSON configuration file for email settings (deployment: place alongside app executable)
        private const string CONFIG_FILE_PATH = "emailsettings.json";
        private const string SAMPLE_CONFIG_FILE_PATH = "emailsettings.sample.json";
        private const string APPINSIGHTS_CONNECTION_STRING_ENV = "APPINSIGHTS_CONNECTION_STRING";
        #endregion

        #region Public Properties

        /// <summary>
        /// Gmail account username (email address)
        /// </summary>
        public string GmailUsername => _emailSettings?.EmailConfiguration?.GmailUsername ?? string.Empty;

        /// <summary>
        /// Gmail App Password (16-character code from Google Account Security)
        /// IMPORTANT: This is NOT your regular Gmail password!
        /// </summary>
        public string GmailAppPassword => _emailSettings?.EmailConfiguration?.GmailAppPassword ?? string.Empty;

        /// <summary>
        /// Display name for outgoing emails
        /// </summary>
        public string EmailFromName => _emailSettings?.EmailConfiguration?.EmailFromName ?? "ASTB Prep";

        /// <summary>
        /// Admin email for receiving consultation purchase notifications
        /// </summary>
        public string AdminEmail => _emailSettings?.EmailConfiguration?.AdminEmail ?? string.Empty;

        /// <summary>
        /// Consultant email for receiving consultation purchase notifications
        /// </summary>
        public string ConsultantEmail => _emailSettings?.EmailConfiguration?.ConsultantEmail ?? string.Empty;

        /// <summary>
        /// Azure Application Insights connection string.
        /// Environment variable override takes precedence over file values.
        /// </summary>
        public string AppInsightsConnectionString
        {
            get
            {
                // Read on every access, not cached, so a change to the variable takes effect
                // without calling ReloadConfiguration.
                var envConnectionString = Environment.GetEnvironmentVariable(APPINSIGHTS_CONNECTION_STRING_ENV);
                // A variable that is set but blank or whitespace does not override; the file value
                // is used instead.
                if (!string.IsNullOrWhiteSpace(envConnectionString))
                {
                    return envConnectionString;
                }

                return _emailSettings?.ApplicationInsights?.ConnectionString ?? string.Empty;
            }
        }

        /// <summary>
        /// Whether Application Insights connection string is provided by environment variable.
        /// </summary>
        public bool IsAppInsightsConfiguredFromEnvironment =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(APPINSIGHTS_CONNECTION_STRING_ENV));

        /// <summary>
        /// Base consultation price used for discount calculations
        /// </summary>
        public decimal BaseConsultationPrice => _emailSettings?.EmailConfiguration?.BaseConsultationPrice ?? 100m;

        /// <summary>
        /// SMTP server configuration (optional - uses Gmail defaults if not set)
        /// </summary>
        public string SmtpHost => _emailSettings?.EmailConfiguration?.SmtpHost ?? "smtp.gmail.com";

        /// <summary>
        /// SMTP server port (optional - uses Gmail defaults if not set)
        /// </summary>
        public int SmtpPort => _emailSettings?.EmailConfiguration?.SmtpPort ?? 587;

        /// <summary>
        /// Enable SSL for SMTP connection (optional - enabled by default)
        /// </summary>
        public bool EnableSsl => _emailSettings?.EmailConfiguration?.EnableSsl ?? true;
        #endregion

        #region Firebase / Client Extension Configuration

        /// <summary>
        /// Firebase project id used by the client email extension (optional).
        /// </summary>
        public string FirebaseProjectId => _emailSettings?.Firebase?.ProjectId ?? string.Empty;

        /// <summary>
        /// Path to Firebase service account JSON used by client-side triggers (optional).
        /// </summary>
        public string FirebaseServiceAccountPath => _emailSettings?.Firebase?.ServiceAccountPath ?? string.Empty;

        /// <summary>
        /// Whether to enqueue an email into Firestore so Firebase Cloud Functions can send it.
        /// </summary>
        public bool UseCloudFunctionsTrigger => _emailSettings?.Firebase?.UseCloudFunctionsTrigger ?? false;
        #endregion

        #region Email Testing Configuration

        /// <summary>
        /// Enable test mode for email simulation - logs emails to file instead of sending
        /// </summary>
        public bool EnableTestMode => _emailSettings?.EmailTesting?.EnableTestMode ?? false;

        /// <summary>
        /// Test scenario to use when EnableTestMode is true
        /// </summary>
        public string TestScenario => _emailSettings?.EmailTesting?.TestScenario ?? "None";

        /// <summary>
        /// Simulate email sending delay in milliseconds
        /// </summary>
        public int SimulateDelay => _emailSettings?.EmailTesting?.SimulateDelay ?? 0;

        /// <summary>
        /// Error message to use when simulating email sending failure
        /// </summary>
        public string TestErrorMessage => _emailSettings?.EmailTesting?.TestErrorMessage ?? "Test error simulation";

        /// <summary>
        /// Current progressive rollout phase reported by server-side operational monitor.
        /// </summary>
        public string EmailRolloutCurrentPhase => _emailSettings?.EmailRollout?.CurrentPhase ?? "Disabled";

        /// <summary>
        /// Whether server-side auto rollback is enabled.
        /// </summary>
        public bool EmailRolloutAutoRollbackEnabled => _emailSettings?.EmailRollout?.AutoRollbackEnabled ?? true;

        /// <summary>
        /// Rollout error threshold percentage that triggers auto rollback.
        /// </summary>
        public int EmailRolloutErrorThresholdPercent => _emailSettings?.EmailRollout?.ErrorThresholdPercent ?? 25;

        /// <summary>
        /// Rollout check window in minutes for procedural monitoring.
        /// </summary>
        public int EmailRolloutCheckWindowMinutes => _emailSettings?.EmailRollout?.CheckWindowMinutes ?? 30;
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the directory containing the currently loaded emailsettings.json.
        /// </summary>
        public string LoadedConfigurationDirectory
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_loadedConfigurationFilePath))
                {
                    return string.Empty;
                }

                // GetDirectoryName gives null for a root path; map that to empty so callers never
                // get null.
                return Path.GetDirectoryName(_loadedConfigurationFilePath) ?? string.Empty;
            }
        }

        /// <summary>
        /// Validates that all required email configuration is present
        /// </summary>
        /// <returns>True if configuration is valid, false otherwise</returns>
        public bool IsEmailConfigurationValid =>
            !string.IsNullOrEmpty(GmailUsername) &&
            !string.IsNullOrEmpty(GmailAppPassword) &&
            GmailUsername.Contains("@") &&
            GmailAppPassword.Length >= 16; // App passwords are 16 characters

        /// <summary>
        /// Determines whether at least one consultation notification recipient is configured.
        /// AdminEmail and ConsultantEmail may be set independently.
        /// </summary>
        public bool AreRecipientEmailsConfigured =>
            !string.IsNullOrEmpty(AdminEmail) ||
            !string.IsNullOrEmpty(ConsultantEmail);

        /// <summary>
        /// Gets the primary consultation recipient email.
        /// Prefers AdminEmail and falls back to ConsultantEmail when AdminEmail is empty.
        /// </summary>
        public string PrimaryRecipientEmail
        {
            get
            {
                // Admin takes priority over consultant; empty is returned only when neither is
                // set, matching AreRecipientEmailsConfigured being false.
                if (!string.IsNullOrEmpty(AdminEmail))
                {
                    return AdminEmail;
                }

                if (!string.IsNullOrEmpty(ConsultantEmail))
                {
                    return ConsultantEmail;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Reloads configuration from emailsettings.json
        /// Useful for runtime configuration updates
        /// </summary>
        public void ReloadConfiguration()
        {
            // Not synchronised with readers; _emailSettings is replaced as a whole object, so a
            // reader sees either the old or the new settings.
            LoadConfigurationFromJson();
            LogConfigurationStatus();
        }

        /// <summary>
        /// Gets diagnostic information about current configuration
        /// </summary>
        /// <returns>Configuration diagnostic string</returns>
        public string GetDiagnosticInfo()
        {
            // These checks are for presence only; GmailAuth can show ✓ while Valid Config shows ✗
            // when the format rules fail.
            var gmailAuth = !string.IsNullOrEmpty(GmailUsername) && !string.IsNullOrEmpty(GmailAppPassword);
            var fromName = !string.IsNullOrEmpty(EmailFromName);
            var adminEmail = !string.IsNullOrEmpty(AdminEmail);
            var consultantEmail = !string.IsNullOrEmpty(ConsultantEmail);
            var appInsights = !string.IsNullOrEmpty(AppInsightsConnectionString);

            return $"Gmail Auth: {(gmailAuth ? "✓" : "✗")}, " +
                   $"From Name: {(fromName ? "✓" : "✗")}, " +
                   $"Admin Email: {(adminEmail ? "✓" : "✗")}, " +
                   $"Consultant Email: {(consultantEmail ? "✓" : "✗")}, " +
                   $"App Insights: {(appInsights ? "✓" : "✗")} (Env: {(IsAppInsightsConfiguredFromEnvironment ? "✓" : "✗")}), " +
                   $"Base Price: ${BaseConsultationPrice}, " +
                   $"Valid Config: {(IsEmailConfigurationValid ? "✓" : "✗")}";
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Loads configuration from emailsettings.json file
        /// Supports comments in JSON file for better developer experience
        /// </summary>
        private void LoadConfigurationFromJson()
        {
            try
            {
                var resolvedConfigPath = ResolveExistingFilePath(CONFIG_FILE_PATH);
                if (string.IsNullOrWhiteSpace(resolvedConfigPath))
                {
                    // The sample file is only looked up to print a hint; its values are never
                    // loaded.
                    var resolvedSampleConfigPath = ResolveExistingFilePath(SAMPLE_CONFIG_FILE_PATH);
                    if (!string.IsNullOrWhiteSpace(resolvedSampleConfigPath))
                    {
                        Debug.WriteLine($"[EmailConfigurationService] Create '{CONFIG_FILE_PATH}' by copying '{SAMPLE_CONFIG_FILE_PATH}'.");
                    }

                    // Cleared so LoadedConfigurationDirectory reports empty and the status log
                    // shows the default marker after a reload that finds no file.
                    _loadedConfigurationFilePath = null;

                    _emailSettings = new EmailSettings();
                    return;
                }

                _loadedConfigurationFilePath = resolvedConfigPath;

                Debug.WriteLine($"[EmailConfigurationService] Loading configuration from {_loadedConfigurationFilePath}");

                // Read JSON and remove comment lines before deserialization
                var jsonContent = new System.Text.StringBuilder();
                foreach (var line in File.ReadLines(_loadedConfigurationFilePath))
                {
                    var trimmedLine = line;
                    // Remove inline comments but preserve strings that contain //
                    bool inString = false;
                    // The scan stops one short of the end because it reads i + 1; a lone trailing
                    // slash is kept. Quote tracking ignores escaped quotes, so a string holding \"
                    // flips inString and can hide or expose a later //.
                    for (int i = 0; i < trimmedLine.Length - 1; i++)
                    {
                        if (trimmedLine[i] == '"') inString = !inString;
                        if (!inString && trimmedLine[i] == '/' && trimmedLine[i + 1] == '/')
                        {
                            trimmedLine = trimmedLine.Substring(0, i);
                            break;
                        }
                    }
                    // Lines that become empty after stripping are dropped entirely, so a line
                    // holding only a comment leaves no blank line behind.
                    if (!string.IsNullOrWhiteSpace(trimmedLine))
                        jsonContent.AppendLine(trimmedLine);
                }

                var cleanJson = jsonContent.ToString();
                
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                
                _emailSettings = JsonSerializer.Deserialize<EmailSettings>(cleanJson, options);
                
                // Deserialize returns null for a file whose content is the JSON literal null; fall
                // back to defaults so every property getter still has an object.
                if (_emailSettings == null)
                {
                    Debug.WriteLine("[EmailConfigurationService] Warning: Failed to parse emailsettings.json, using defaults");
                    _emailSettings = new EmailSettings();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure lands here and leaves the same state as a missing
                // file: null path and default settings, so the app keeps running without email
                // credentials.
                Debug.WriteLine($"[EmailConfigurationService] Error loading emailsettings.json: {ex.Message}");
                _loadedConfigurationFilePath = null;
                _emailSettings = new EmailSettings();
            }
        }

        private static string ResolveExistingFilePath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // Search order: current directory, app base directory, the bare relative name, then up
            // to ten parents of each of the first two. The first hit wins, so a copy in the
            // working directory shadows one beside the executable.
            var currentDirectoryCandidate = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(currentDirectoryCandidate))
            {
                Debug.WriteLine($"[EmailConfigurationService] Resolved '{fileName}' via current directory: {currentDirectoryCandidate}");
                return Path.GetFullPath(currentDirectoryCandidate);
            }

            var baseDirectoryCandidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(baseDirectoryCandidate))
            {
                Debug.WriteLine($"[EmailConfigurationService] Resolved '{fileName}' via base directory: {baseDirectoryCandidate}");
                return Path.GetFullPath(baseDirectoryCandidate);
            }

            // The bare name resolves against the current directory as well, so this normally
            // repeats the first check.
            if (File.Exists(fileName))
            {
                Debug.WriteLine($"[EmailConfigurationService] Resolved '{fileName}' via relative path: {Path.GetFullPath(fileName)}");
                return Path.GetFullPath(fileName);
            }

            // Walking parents lets a run from a build output folder find a file placed at the
            // project root.
            var fromCurrentParents = ResolveFromParentChain(new DirectoryInfo(Directory.GetCurrentDirectory()), fileName);
            if (!string.IsNullOrWhiteSpace(fromCurrentParents))
            {
                Debug.WriteLine($"[EmailConfigurationService] Resolved '{fileName}' by walking current-directory parents: {fromCurrentParents}");
                return fromCurrentParents;
            }

            var fromBaseParents = ResolveFromParentChain(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory), fileName);
            if (!string.IsNullOrWhiteSpace(fromBaseParents))
            {
                Debug.WriteLine($"[EmailConfigurationService] Resolved '{fileName}' by walking base-directory parents: {fromBaseParents}");
                return fromBaseParents;
            }

            return null;
        }

        /// <summary>
        /// Checks the start directory and up to nine ancestors (10 levels in all), stopping early
        /// at the filesystem root where Parent is null.
        /// </summary>
        private static string ResolveFromParentChain(DirectoryInfo startDirectory, string fileName)
        {
            if (startDirectory == null || string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            var current = startDirectory;
            const int maxLevels = 10;
            // With maxLevels 10 and start C:\a\b\bin, it checks bin, b, a, then C:\ and stops.
            for (var i = 0; current != null && i < maxLevels; i++, current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, fileName);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Logs current configuration status for debugging
        /// </summary>
        private void LogConfigurationStatus()
        {
            // Logging reads properties and the environment; a failure here is caught so it cannot
            // break construction or reload.
            try
            {
                Debug.WriteLine($"[EmailConfigurationService] Configuration loaded from {(_loadedConfigurationFilePath ?? "(embedded/default)")}");
                Debug.WriteLine($"[EmailConfigurationService] Config dir={LoadedConfigurationDirectory}, baseDir={AppDomain.CurrentDomain.BaseDirectory}, cwd={Directory.GetCurrentDirectory()}");
                Debug.WriteLine($"[EmailConfigurationService] SmtpHost={SmtpHost}:{SmtpPort}, SSL={EnableSsl}");
                Debug.WriteLine($"[EmailConfigurationService] base={BaseConsultationPrice}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[EmailConfigurationService] Warning: Could not log configuration status: {ex.Message}");
            }
        }
        #endregion
    }
}

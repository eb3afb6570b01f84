/*
 * Sends consultation requests and email-error records to a functions gateway. A direct Firestore
 * write is used instead only when an environment variable enables it and a FirestoreDb client was
 * built. A lazily created singleton builds that client once, in its constructor, from environment
 * variables or static properties; the submit, log, status and probe methods then share it through
 * _firestoreDb. Consultation submission checks that the booking account is still current, builds
 * the document, strips server-timestamp sentinels for the gateway copy, sends it, and reads
 * email-delivery flags from the gateway's JSON reply for telemetry. Static configuration must be
 * set before the first Instance access, or be followed by ReinitializeConnection. Failures inside
 * the submit, log and probe bodies are caught and returned as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Cloud.Firestore;

namespace QuadeLia.Services
{
    /// <summary>
    /// Firestore Service for Consultation Document Creation and Email Error Logging
    /// This service provides direct Firestore access for client-side operations
    /// that previously caused Windows crashes. By moving these operations to use
    /// the Google Cloud Firestore .NET SDK, we eliminate WebView dependencies.
    /// </summary>
    public class FirestoreService
    {
        /// <summary>
        /// One lock guards both the double-checked singleton creation and ReinitializeConnection,
        /// so a reinitialization cannot interleave with first-time construction.
        /// </summary>
        private static readonly object _lockObject = new object();
        
        // Configuration via AppSettings
        public static bool UseCloudFunctionsTrigger { get; set; } = false;
        
        // These can be configured through AppSettings or environment variables
        public static string? FirebaseProjectId { get; set; } = "your-firebase-project-id";
        /// <summary>
        /// Like FirebaseProjectId, this is read only inside InitializeFirestore, and only when the
        /// matching environment variable is unset. Changing it after the instance exists has no
        /// effect until ReinitializeConnection runs.
        /// </summary>
        public static string? ServiceAccountPath { get; set; } = null;
        private readonly EmailConfigurationService _config;
        /// <summary>
        /// Every use goes through ?., so a null telemetry instance silently drops events instead of
        /// throwing.
        /// </summary>
        private readonly TelemetryService _telemetry;
        /// <summary>
        /// Stays null when no project id was resolved or client creation threw. While null, the
        /// direct fallback is skipped and IsFirestoreAvailable and the probe report false.
        /// </summary>
        private FirestoreDb? _firestoreDb;
        private static FirestoreService? _instance;
        
        // Software Engineering Principle: Forward Compatibility
        // The firestore.rules now require authenticated writes, so direct desktop
        // Firestore writes are unauthenticated and should not be used unless a
        // temporary migration smoke test explicitly enables the legacy path.
        private const string DIRECT_FIRESTORE_FALLBACK_ENV = "WINDOWS_ENABLE_DIRECT_FIRESTORE_FALLBACK";

        public const string CANONICAL_USER_DATA_COLLECTION = "User Data";
        public const string CANONICAL_USER_PROGRESS_COLLECTION = "User Progress";
        
        // Baseline check: run from Windows client on canonical collection
        private const string CONNECTIVITY_PROBE_DOCUMENT_ID = "test-doc";

        
        /// <summary>
        /// The first caller constructs the service, and construction runs InitializeFirestore
        /// synchronously. Any static configuration must therefore already be in place when Instance
        /// is first read.
        /// </summary>
        public static FirestoreService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new FirestoreService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// A failure inside InitializeFirestore is caught there and only leaves _firestoreDb null,
        /// so that step cannot make the singleton construction throw.
        /// </summary>
        private FirestoreService()
        {
            _config = EmailConfigurationService.Instance;
            _telemetry = TelemetryService.Instance;
            
            // Initialize Firestore database
            InitializeFirestore();
        }
        
        /// <summary>
        /// Initialize Firestore database connection with multiple fallback methods
        /// </summary>
        private void InitializeFirestore()
        {
            // Environment variables win over the static properties. With FIREBASE_PROJECT_ID unset
            // and FirebaseProjectId set, the property supplies the project id. Any exception from
            // the SDK lands in the catch below and leaves the client null.
            try
            {
                // Priority 1: Check environment variable for project ID
                var projectId = System.Environment.GetEnvironmentVariable("FIREBASE_PROJECT_ID") ?? FirebaseProjectId;
                
                // Priority 2: Check for service account path  
                var serviceAccountPath = System.Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS") ?? ServiceAccountPath;
                
                // Returns with no telemetry event and no client. Both callers start from a null
                // field, so Firestore stays unavailable.
                if (string.IsNullOrEmpty(projectId))
                {
                    return;
                }
                
                // Set up authentication if service account path is available
                if (!string.IsNullOrEmpty(serviceAccountPath) && File.Exists(serviceAccountPath))
                {
                    // This is a process-wide change, so the SDK's default credential lookup inside
                    // FirestoreDb.Create finds the file. Later, in ReinitializeConnection, the
                    // variable is already set and wins over a changed ServiceAccountPath.
                    Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", serviceAccountPath);
                }
                
                // IsFirestoreAvailable checks only this field, so reachability is tested only by
                // the probe. In the event below, use_service_account reports whether a path string
                // was found, even when the file did not exist.
                _firestoreDb = FirestoreDb.Create(projectId);
                
                // Record successful initialization
                _telemetry?.TrackEvent("FirestoreService_Initialized", new Dictionary<string, string> {
                    { "project_id", projectId },
                    { "use_service_account", (!string.IsNullOrEmpty(serviceAccountPath)).ToString().ToLowerInvariant() },
                    { "cloud_functions_enabled", UseCloudFunctionsTrigger.ToString().ToLowerInvariant() }
                });
                
            }
            catch (Exception ex)
            {
                // Record initialization failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "InitializeFirestore" },
                    { "project_id", FirebaseProjectId ?? "unknown" },
                    { "error_type", ex.GetType().Name }
                });
                
                // Marks Firestore unavailable for every later caller until a
                // ReinitializeConnection succeeds.
                _firestoreDb = null;
            }
        }
        
        /// <summary>
        /// The consultation price at the moment of submission, read fresh rather than from the
        /// cache, so the agreed price stored with the request is the one the client is quoted.
        /// </summary>
        public static Task<ConsultationPricing> GetLockedConsultationPricingAsync()
            => PricingService.Instance.GetPricingAsync(forceRefresh: true);

        /// <summary>
        /// Create a new consultation document in Firestore
        /// This replaces the JavaScript SDK call in consultation-modal.js that was causing
        /// Windows crashes. The Google Cloud Firestore .NET SDK handles this natively
        /// without WebView dependencies.
        /// </summary>
        /// <param name="consultationId">The consultation ID from ConsultationService</param>
        /// <param name="clientName">Client's name from the consultation form</param>
        /// <param name="clientEmail">Client's email address</param>
        /// <param name="studyInfo">Study/program information</param>
        /// <param name="programInfo">Program information</param>
        /// <param name="additionalData">Any additional consultation data</param>
        /// <returns>True if document was created successfully</returns>
        public Task<bool> CreateConsultationDocumentAsync(
            string consultationId,
            string clientName,
            string clientEmail,
            string? studyInfo = null,
            string? programInfo = null,
            Dictionary<string, object?>? additionalData = null)
        {
            // Passing a null booking account makes IsBookingAccountCurrent return true. No session
            // check is done and no expected uid or generation is sent to the gateway.
            return CreateConsultationDocumentForAccountAsync(
                null,
                consultationId,
                clientName,
                clientEmail,
                studyInfo,
                programInfo,
                additionalData);
        }

        /// <summary>
        /// A null snapshot counts as current. Otherwise the result is whatever the tracker's
        /// IsCurrent reports for that snapshot.
        /// </summary>
        internal static bool IsBookingAccountCurrent(
            AccountSessionTracker sessions,
            AccountSessionTracker.Snapshot? bookingAccount)
        {
            return bookingAccount is not { } account || sessions.IsCurrent(account);
        }

        /// <summary>
        /// Returns true when the gateway accepts the request or when the direct fallback write
        /// completes. Every other path returns false.
        /// </summary>
        internal async Task<bool> CreateConsultationDocumentForAccountAsync(
            AccountSessionTracker.Snapshot? bookingAccount,
            string consultationId,
            string clientName,
            string clientEmail,
            string? studyInfo = null,
            string? programInfo = null,
            Dictionary<string, object?>? additionalData = null)
        {
            // This runs before anything is built, so a request made under an account that is no
            // longer current is dropped with false and no telemetry. The call sits outside the
            // try, so an exception here reaches the caller.
            if (!IsBookingAccountCurrent(
                    AuthService.Instance.Sessions,
                    bookingAccount))
            {
                return false;
            }

            try
            {
                // This dictionary keeps the server-timestamp sentinels, because it is the one
                // written directly to Firestore by the fallback.
                var consultationData = BuildConsultationDocumentData(
                    consultationId,
                    clientName,
                    clientEmail,
                    studyInfo,
                    programInfo,
                    additionalData);

                // The gateway copy drops createdAt and updatedAt. Their FieldValue.ServerTimestamp
                // sentinels only have meaning in a Firestore SDK write.
                var gatewayPayload = BuildConsultationGatewayPayload(consultationData);

                // For account-bound calls, the expected uid and generation let the gateway answer
                // with account_session_changed, which is checked below.
                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitConsultationAsync(
                    gatewayPayload,
                    cancellationToken: default,
                    expectedUid: bookingAccount?.Uid,
                    expectedGeneration: bookingAccount?.Generation);

                // These defaults remain when the gateway fails or returns a non-object payload, so
                // telemetry then reports false and "none".
                bool gatewayClientEmailSent = false;
                bool gatewayAdminEmailSent = false;
                bool gatewayEmailNotificationSent = false;
                string gatewayEmailDeliveryError = string.Empty;

                if (gatewayResponse.IsSuccess)
                {
                    if (gatewayResponse.Payload.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        gatewayClientEmailSent = ReadGatewayBool(gatewayResponse.Payload, "clientEmailSent");
                        gatewayAdminEmailSent = ReadGatewayBool(gatewayResponse.Payload, "adminEmailSent");
                        gatewayEmailNotificationSent = ReadGatewayBool(gatewayResponse.Payload, "emailNotificationSent");
                        gatewayEmailDeliveryError = ReadGatewayString(gatewayResponse.Payload, "emailDeliveryError");
                    }
                }

                if (!gatewayResponse.IsSuccess)
                {
                    // The account changed during the call. The method returns false with no
                    // fallback write and no telemetry, so nothing is stored for a stale account.
                    if (gatewayResponse.ErrorMessage == "account_session_changed")
                    {
                        return false;
                    }

                    // The fallback writes the full document, timestamps included, to
                    // "consultations" under consultationId. SetAsync without options replaces any
                    // existing document. After a fallback write, execution reaches the success
                    // telemetry with all gateway flags false.
                    if (IsDirectFirestoreFallbackEnabled() && _firestoreDb != null)
                    {
                        await _firestoreDb.Collection("consultations")
                            .Document(consultationId)
                            .SetAsync(consultationData);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Recorded for both gateway success and fallback success. pending_notification is
                // always "true" here.
                _telemetry?.TrackEvent("consultation_document_created", new Dictionary<string, string> {
                    { "consultation_id", consultationId },
                    { "client_email_provided", (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant() },
                    { "platform", "Windows" },
                    { "pending_notification", "true" },
                    { "gateway_client_email_sent", gatewayClientEmailSent.ToString().ToLowerInvariant() },
                    { "gateway_admin_email_sent", gatewayAdminEmailSent.ToString().ToLowerInvariant() },
                    { "gateway_email_notification_sent", gatewayEmailNotificationSent.ToString().ToLowerInvariant() },
                    { "gateway_email_delivery_error", string.IsNullOrWhiteSpace(gatewayEmailDeliveryError) ? "none" : gatewayEmailDeliveryError }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from building, from the gateway call or from the fallback write end
                // here, and the method returns false.
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "CreateConsultationDocument" },
                    { "consultation_id", consultationId },
                    { "client_email_provided", (!string.IsNullOrWhiteSpace(clientEmail)).ToString().ToLowerInvariant() },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }

        /// <summary>
        /// Null name becomes "Unknown Client" and other null strings become empty; consultationId
        /// is stored as given. Entries from additionalData are added only for keys not already
        /// present, with the default case-sensitive comparison. Example:
        /// {"platform":"Mac","Platform":"Mac","notes":"x"} keeps platform as "Windows" but adds
        /// both "Platform" and "notes".
        /// </summary>
        internal static Dictionary<string, object?> BuildConsultationDocumentData(
            string consultationId,
            string clientName,
            string clientEmail,
            string? studyInfo,
            string? programInfo,
            Dictionary<string, object?>? additionalData)
        {
            var consultationData = new Dictionary<string, object?>
            {
                { "consultationId", consultationId },
                { "clientName", clientName ?? "Unknown Client" },
                { "clientEmail", clientEmail ?? "" },
                { "studyInfo", studyInfo ?? "" },
                { "programInfo", programInfo ?? "" },
                { "createdAt", FieldValue.ServerTimestamp },
                { "updatedAt", FieldValue.ServerTimestamp },
                { "pendingEmailNotification", true },
                { "emailNotificationSent", false },
                { "platform", "Windows" },
                { "source", "EvveRa-Windows-App" },
                { "coachingAvailabilityVersion", 1 }
            };

            if (additionalData != null)
            {
                foreach (var kvp in additionalData)
                {
                    if (!consultationData.ContainsKey(kvp.Key))
                    {
                        consultationData[kvp.Key] = kvp.Value;
                    }
                }
            }

            return consultationData;
        }

        internal static Dictionary<string, object?> BuildConsultationGatewayPayload(
            Dictionary<string, object?> consultationData)
        {
            // Only top-level entries are copied. Nested objects from additionalData are shared
            // with consultationData.
            var gatewayPayload = new Dictionary<string, object?>(consultationData);
            gatewayPayload.Remove("createdAt");
            gatewayPayload.Remove("updatedAt");
            return gatewayPayload;
        }
        
        /// <summary>
        /// Log email error to Firestore for monitoring and debugging
        /// This provides error tracking that complements the email sending process
        /// without interfering with the core email functionality.
        /// </summary>
        /// <param name="errorId">Unique error identifier</param>
        /// <param name="emailId">ID of the email that failed</param>
        /// <param name="emailType">Type of email that failed</param>
        /// <param name="recipient">Email recipient</param>
        /// <param name="subject">Email subject</param>
        /// <param name="errorMessage">Error message</param>
        /// <param name="errorType">Type of error encountered</param>
        /// <param name="context">Additional error context</param>
        /// <returns>True if error was logged successfully</returns>
        public async Task<bool> LogEmailErrorAsync(
            string errorId,
            string emailId,
            string emailType,
            string recipient,
            string subject,
            string errorMessage,
            string errorType = "smtp_failure",
            string? context = null)
        {
            try
            {
                // Null fields get readable placeholders. errorId and errorType are stored exactly
                // as passed and also serve as the document key and telemetry value.
                var errorData = new Dictionary<string, object?>
                {
                    { "errorId", errorId },
                    { "emailId", emailId ?? "unknown" },
                    { "emailType", emailType ?? "unknown" },
                    { "recipient", recipient ?? "unknown" },
                    { "subject", subject ?? "No Subject" },
                    { "errorMessage", errorMessage ?? "Unknown error" },
                    { "errorType", errorType },
                    { "context", context ?? "" },
                    { "occurredAt", FieldValue.ServerTimestamp },
                    { "platform", "Windows" },
                    { "source", "EvveRa-Windows-App" },
                    { "resolved", false },
                    { "retryAttempted", false }
                };
                // As with consultations, the server-timestamp sentinel is removed from the gateway
                // copy but kept for a direct Firestore write.
                var gatewayPayload = new Dictionary<string, object?>(errorData);
                gatewayPayload.Remove("occurredAt");

                // Unlike consultation submission, this call has no account-session check and
                // passes no expected account.
                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.LogEmailErrorAsync(gatewayPayload);
                if (!gatewayResponse.IsSuccess)
                {
                    // The fallback writes to "email_errors" under errorId, replacing any existing
                    // document with that id. Success then falls through to the logged event.
                    if (IsDirectFirestoreFallbackEnabled() && _firestoreDb != null)
                    {
                        await _firestoreDb.Collection("email_errors")
                            .Document(errorId)
                            .SetAsync(errorData);
                    }
                    else
                    {
                        return false;
                    }
                }

                
                _telemetry?.TrackEvent("email_error_logged", new Dictionary<string, string> {
                    { "error_id", errorId },
                    { "email_id", emailId ?? "unknown" },
                    { "email_type", emailType ?? "unknown" },
                    { "error_type", errorType },
                    { "platform", "Windows" }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Both the original errorType and the logging exception's type are recorded, so
                // they can be told apart.
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "LogEmailError" },
                    { "error_id", errorId },
                    { "email_id", emailId ?? "unknown" },
                    { "original_error_type", errorType },
                    { "logging_error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Check if Firestore is available and configured
        /// </summary>
        public bool IsFirestoreAvailable()
        {
            // True only means a client object was built. It does not test network access or
            // permissions.
            return _firestoreDb != null;
        }
        
        /// <summary>
        /// Force reinitialization of Firestore connection (useful for testing)
        /// </summary>
        public void ReinitializeConnection()
        {
            // Clearing first means a skipped or failed initialization leaves Firestore unavailable
            // instead of keeping the old client. This is the only way static configuration changes
            // reach an existing instance.
            lock (_lockObject)
            {
                _firestoreDb = null;
                InitializeFirestore();
            }
        }

        /// <summary>
        /// Values: unset or blank gives false; "true" or "True" gives true; "false" gives false;
        /// "1" gives true; "0" or "yes" gives false, because neither parses as bool and neither
        /// equals "1".
        /// </summary>
        private static bool IsDirectFirestoreFallbackEnabled()
        {
            var configured = System.Environment.GetEnvironmentVariable(DIRECT_FIRESTORE_FALLBACK_ENV);
            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            return bool.TryParse(configured, out var parsed)
                ? parsed
                : string.Equals(configured.Trim(), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lenient read. JSON true or false maps directly. An integer maps to non-zero, so 2 is
        /// true and 0 is false. A number outside int range, or a fraction like 1.5, gives the
        /// default. A string is tried as bool ("False" is false), then as an int ("1" is true).
        /// Anything else, such as "yes", null, an array or a missing property, gives the default.
        /// </summary>
        private static bool ReadGatewayBool(
            System.Text.Json.JsonElement payload,
            string propertyName,
            bool defaultValue = false)
        {
            if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !payload.TryGetProperty(propertyName, out var propertyValue))
            {
                return defaultValue;
            }

            switch (propertyValue.ValueKind)
            {
                case System.Text.Json.JsonValueKind.True:
                    return true;
                case System.Text.Json.JsonValueKind.False:
                    return false;
                case System.Text.Json.JsonValueKind.Number:
                    return propertyValue.TryGetInt32(out var boolAsInt)
                        ? boolAsInt != 0
                        : defaultValue;
                case System.Text.Json.JsonValueKind.String:
                    if (bool.TryParse(propertyValue.GetString(), out var boolAsString))
                    {
                        return boolAsString;
                    }

                    return int.TryParse(propertyValue.GetString(), out var boolStringAsInt)
                        ? boolStringAsInt != 0
                        : defaultValue;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// Only JSON strings are returned. A number such as 42, a JSON null or a missing property
        /// yields the default instead of being converted.
        /// </summary>
        private static string ReadGatewayString(
            System.Text.Json.JsonElement payload,
            string propertyName,
            string defaultValue = "")
        {
            if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !payload.TryGetProperty(propertyName, out var propertyValue))
            {
                return defaultValue;
            }

            return propertyValue.ValueKind == System.Text.Json.JsonValueKind.String
                ? propertyValue.GetString() ?? defaultValue
                : defaultValue;
        }
        
        /// <summary>
        /// Get the underlying FirestoreDb instance (for advanced operations)
        /// Use with caution - prefer methods on this service when possible
        /// </summary>
        public FirestoreDb? GetFirestoreDb()
        {
            // This is the live client or null. After ReinitializeConnection, a reference taken
            // earlier still points to the previous client.
            return _firestoreDb;
        }
        
        /// <summary>
        /// Get connection status and diagnostic information
        /// </summary>
        public Dictionary<string, string> GetFirestoreStatus()
        {
            // project_id and service_account_configured reflect only the static properties, not
            // the environment variables actually used. The resolved project appears as
            // firestore_project_id only when a client exists.
            var status = new Dictionary<string, string>
            {
                { "use_cloud_functions_trigger", UseCloudFunctionsTrigger.ToString().ToLowerInvariant() },
                { "firestore_initialized", (_firestoreDb != null).ToString().ToLowerInvariant() },
                { "user_firestore_available", (_firestoreDb != null).ToString().ToLowerInvariant() },
                { "project_id", FirebaseProjectId ?? "not_set" },
                { "service_account_configured", (!string.IsNullOrEmpty(ServiceAccountPath)).ToString().ToLowerInvariant() },
                { "direct_firestore_fallback_enabled", IsDirectFirestoreFallbackEnabled().ToString().ToLowerInvariant() }
            };
            
            if (_firestoreDb != null)
            {
                status["firestore_project_id"] = _firestoreDb.ProjectId;
            }
            
            return status;
        }
        
        /// <summary>
        /// Enable Cloud Functions trigger mode for migration testing
        /// </summary>
        public static void EnableCloudFunctionsTrigger(string projectId, string? serviceAccountPath = null)
        {
            // This sets static values only. An already-built client keeps its project until
            // ReinitializeConnection. A null or empty path leaves the previous ServiceAccountPath
            // in place.
            UseCloudFunctionsTrigger = true;
            FirebaseProjectId = projectId;
            if (!string.IsNullOrEmpty(serviceAccountPath))
            {
                ServiceAccountPath = serviceAccountPath;
            }
        }
        
        /// <summary>
        /// Disable Cloud Functions trigger mode (use legacy email path)
        /// </summary>
        public static void DisableCloudFunctionsTrigger()
        {
            // Only the flag changes. The project id and service-account path set earlier remain.
            UseCloudFunctionsTrigger = false;
        }

        /// <summary>
        /// Verify canonical user-data write/read without legacy state machinery.
        /// Intended for baseline testing only.
        /// </summary>
        public async Task<bool> VerifyCanonicalUserDataWriteReadAsync()
        {
            try
            {
                if (!IsFirestoreAvailable())
                {
                    return false;
                }

                // Copying the field to a local makes the check and all later uses see one client,
                // even if ReinitializeConnection swaps the field meanwhile.
                var firestore = _firestoreDb;
                if (firestore == null)
                {
                    return false;
                }

                var probeDocRef = firestore
                    .Collection(CANONICAL_USER_DATA_COLLECTION)
                    .Document(CONNECTIVITY_PROBE_DOCUMENT_ID);

                var probePayload = new Dictionary<string, object?>
                {
                    { "stage0ConnectivityCheck", true },
                    { "platform", "Windows" },
                    { "lastCheckedAt", FieldValue.ServerTimestamp },
                    { "note", "Stage 0 baseline probe" }
                };

                // MergeAll writes only these four fields. It creates the document if it is missing
                // and leaves any other fields on it untouched.
                await probeDocRef.SetAsync(probePayload, SetOptions.MergeAll);

                // Success requires the document to exist on read-back; stored values are not
                // compared. Any exception, such as a permission or network error, returns false
                // without telemetry.
                var snapshot = await probeDocRef.GetSnapshotAsync();
                if (!snapshot.Exists)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}

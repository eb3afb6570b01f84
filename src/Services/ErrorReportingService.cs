using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Sentry;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Singleton service for reporting errors and feedback.
    /// Windows implementation that sends reports through the functions gateway and Sentry.
    /// 
    /// This service automatically:
    /// - Captures unhandled exceptions and reports them
    /// - Provides manual logging methods for caught errors
    /// - Collects device and app context for debugging
    /// - Operates silently in the background without requiring user input for exceptions
    /// - Allows users to submit feedback through the feedback dialog
    /// 
    /// Platform: Windows
    /// </summary>
    public class ErrorReportingService
    {
        private readonly UserDocumentService _userDocumentService;
        private readonly TelemetryService _telemetry;
        
        private static ErrorReportingService _instance;
        private static readonly object _lockObject = new object();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
            _oncePerSessionReports = new();
        private bool _handlersRegistered;

        private const string ERROR_REPORTS_COLLECTION = "error_reports";
        private const string USER_FEEDBACK_COLLECTION = "user_feedback";
        private const string WINDOWS_USER_DATA_COLLECTION = "User Data"; // Space naming convention
        private const string ERROR_REPORTS_SUBCOLLECTION = "Error Reports";

        /// <summary>
        /// Singleton instance for Windows.
        /// </summary>
        public static ErrorReportingService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            // Double-checked lock: the second null check stops two threads that
                            // both passed the first check from building two instances.
                            _instance = new ErrorReportingService();
                        }
                    }
                }
                return _instance;
            }
        }
        private ErrorReportingService()
        {
            _userDocumentService = UserDocumentService.Instance;
            _telemetry = TelemetryService.Instance;
        }

        /// <summary>
        /// Initialize error reporting service and register exception handlers.
        /// Subscribes to UnhandledException and UnobservedTaskException to automatically
        /// capture and log all crashes and errors.
        /// 
        /// Should be called once during app startup.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Makes repeated Initialize calls harmless. Without this check, each call would
                // subscribe the handlers again, and every crash would be reported once per
                // subscription. The flag is not locked, so concurrent first calls could still both
                // register.
                if (_handlersRegistered)
                {
                    Debug.WriteLine("[ErrorReporting] Handlers already registered, skipping");
                    return;
                }

                // Register unhandled exception handler for AppDomain
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

                // Register unobserved task exception handler for background tasks.
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

                // Set only after both subscriptions succeed. If the first subscription succeeds
                // and the second throws, the flag stays false, and a retry would add the first
                // handler a second time.
                _handlersRegistered = true;
                
                Debug.WriteLine("[ErrorReporting] ✓ Exception handlers registered");
                
                _telemetry?.TrackEvent("error_reporting_initialized", new Dictionary<string, string>
                {
                    { "handlers_registered", "true" },
                    { "platform", "Windows" }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ErrorReporting] ✗ Failed to initialize: {ex.Message}");
                
                // Don't crash the app if error handler registration fails
                // This is a safety mechanism to ensure app continues functioning
            }
        }

        /// <summary>
        /// Unregister exception handlers.
        /// Usually called during app shutdown or when error reporting is disabled.
        /// </summary>
        public void Unregister()
        {
            try
            {
                if (!_handlersRegistered)
                {
                    return;
                }

                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
                // Cleared so that a later Initialize can register the handlers again.
                _handlersRegistered = false;
                Debug.WriteLine("[ErrorReporting] Exception handlers unregistered");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ErrorReporting] Error unregistering handlers: {ex.Message}");
            }
        }

        // ====================
        // Network-outage suppression helpers
        //
        // These helpers suppress Sentry events when the user is clearly offline and
        // deduplicate repeated failures within a session.
        // ====================

        /// <summary>
        /// Tracks whether an event with the given class has already been reported in this
        /// session. Returns true if the caller should report; false if the class is a
        /// duplicate. Thread-safe via ConcurrentDictionary.
        /// </summary>
        public bool TryMarkReportedOncePerSession(string reportClass)
        {
            // TryAdd returns false when the key already exists, so only the first caller with a
            // given class gets true. A null class is stored as an empty string and shares a slot
            // with explicit empty strings. The set only grows for the life of the service, since
            // nothing removes entries.
            return _oncePerSessionReports.TryAdd(reportClass ?? string.Empty, 1);
        }

        /// <summary>
        /// Log an exception to Sentry without crashing the app.
        /// </summary>
        public Task LogExceptionAsync(Exception exception, string handlerType, IDictionary<string, object> metadata = null)
        {
            CaptureToSentry(exception, handlerType, metadata, isCrash: false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Log an unhandled (crash-class) exception to Sentry. Sets the Sentry mechanism
        /// so the dashboard reports it as unhandled.
        /// </summary>
        public Task LogUnhandledExceptionAsync(Exception exception, string handlerType, IDictionary<string, object> metadata = null)
        {
            CaptureToSentry(exception, handlerType, metadata, isCrash: true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Report a network operation failure (Firestore, network fetch, etc.) without
        /// spamming Sentry.
        ///
        /// When the user is clearly offline, a transient classification is suppressed
        /// and only recorded as a breadcrumb. The once-per-session dedup also applies so
        /// a single network blip does not produce repeated events for the rest of the
        /// session.
        /// </summary>
        public void ReportNetworkOperationFailure(Exception exception, string operation, IDictionary<string, object> metadata = null)
        {
            try
            {
                // A null exception is dropped silently, without a breadcrumb or dedup entry.
                if (exception == null) return;

                // The failure class appears both in the dedup key and in the breadcrumb text.
                // Changing how Classify names a class therefore changes which failures count as
                // duplicates.
                string failureClass = TransientNetworkPolicy.Classify(exception);

                // Offline-suppression: when the device shows no internet, cloud-bound
                // transient failures are a client-side condition, not a service problem.
                if (TransientNetworkPolicy.IsTransient(failureClass) &&
                    !TransientNetworkPolicy.IsInternetAvailable())
                {
                    Sentry.SentrySdk.AddBreadcrumb(
                        $"{operation} failed offline ({failureClass}); event capture suppressed",
                        "network");
                    return;
                }

                // Once-per-session dedup so repeated connection blips do not flood Sentry.
                if (!TryMarkReportedOncePerSession($"{operation}:{failureClass}"))
                {
                    Sentry.SentrySdk.AddBreadcrumb(
                        $"{operation} failed again ({failureClass}); already reported this session",
                        "network", level: Sentry.BreadcrumbLevel.Warning);
                    return;
                }

                // Copies the caller's metadata so that adding failure_class does not change the
                // caller's dictionary. A caller key named failure_class is overwritten.
                var enriched = metadata != null
                    ? new Dictionary<string, object>(metadata)
                    : new Dictionary<string, object>();
                enriched["failure_class"] = failureClass;

                // The returned task is already completed, so not awaiting it loses nothing.
                LogExceptionAsync(exception, operation, enriched);
            }
            catch (Exception)
            {
                // Never let the error reporting path crash the app.
            }
        }

        /// <summary>
        /// Shared Sentry capture path, with the Sentry mechanism set on unhandled
        /// exceptions plus a safe SetExtra for each metadata value.
        /// </summary>
        private static void CaptureToSentry(Exception exception, string handlerType, IDictionary<string, object> metadata, bool isCrash)
        {
            try
            {
                // A null exception produces no Sentry event, even for crash-class calls.
                if (exception == null) return;

                if (isCrash)
                {
                    // Mark this as an unhandled exception so the Sentry dashboard groups
                    // crashes under "unhandled" instead of "manual".
                    exception.SetSentryMechanism(
                        type: handlerType ?? "unknown",
                        handled: false);
                }

                Sentry.SentrySdk.CaptureException(exception, scope =>
                {
                    if (isCrash)
                    {
                        scope.Level = Sentry.SentryLevel.Fatal;
                    }
                    scope.SetTag("handler_type", handlerType ?? "unknown");
                    if (metadata != null)
                    {
                        foreach (var kvp in metadata)
                        {
                            // Each extra is stored as a string; null values become the text
                            // "null". Later duplicate keys cannot occur, since the source is a
                            // dictionary.
                            scope.SetExtra(kvp.Key, kvp.Value?.ToString() ?? "null");
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Never let diagnostic capture crash the app.
            }
        }

        /// <summary>
        /// Handle unhandled exceptions from the AppDomain.
        /// Automatically called when any exception escapes normal exception handling
        /// Logs to CrashLog, Sentry and Firestore.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object and may not be an Exception; in that case
                // only the local crash log records the event.
                var exception = e.ExceptionObject as Exception;
                var isTerminating = e.IsTerminating;

                // Write to CrashLog first - ensures crash details are captured locally
                CrashLog.Write(isTerminating ? "AppDomain.UnhandledException terminating" : "AppDomain.UnhandledException", exception);

                if (exception != null)
                {
                    var metadata = new Dictionary<string, object> { { "is_terminating", isTerminating } };
                    // Only a terminating crash is sent as Fatal with an unhandled mechanism and a
                    // blocking flush; a non-terminating one goes through the normal handled
                    // capture path.
                    if (isTerminating)
                    {
                        // Sentry needs an explicit flush when the runtime is tearing
                        // down, otherwise the payload is lost during AppDomain
                        // termination because the async transport is still in flight.
                        LogUnhandledExceptionAsync(exception, "AppDomain.UnhandledException", metadata);
                        try
                        {
                            // Blocks for at most 2 seconds so queued Sentry events can be sent
                            // before the process ends. Any failure here is swallowed so the
                            // Firestore and telemetry steps below still run.
                            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2))
                                .GetAwaiter()
                                .GetResult();
                        }
                        catch (Exception)
                        {
                            // Best-effort flush only.
                        }
                    }
                    else
                    {
                        LogExceptionAsync(exception, "AppDomain.UnhandledException", metadata);
                    }

                    // Log detailed exception to Firestore for permanent storage
                    LogExceptionToFirestoreSync(exception, new Dictionary<string, object>
                    {
                        { "handler_type", "UnhandledException" },
                        { "is_terminating", isTerminating },
                        { "severity", "CRITICAL" }
                    });

                    // Track exception
                    _telemetry?.TrackException(exception, new Dictionary<string, string>
                    {
                        { "handler", "UnhandledException" },
                        { "terminating", isTerminating.ToString() },
                        { "severity", "CRITICAL" }
                    });
                }
            }
            catch (Exception)
            {
                // Never let the handler itself crash the app.
            }
        }

        /// <summary>
        /// Handle unobserved task exceptions (typically from Task.Run or fire-and-forget async operations).
        /// These are not automatically fatal but indicate bugs if not handled.
        /// Automatically captures and logs to CrashLog, Sentry and Firestore.
        /// </summary>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                CrashLog.Write("TaskScheduler.UnobservedTaskException", e.Exception);

                if (e.Exception != null)
                {
                    // Capture to Sentry alongside Firestore/telemetry.
                    LogExceptionAsync(e.Exception, "TaskScheduler.UnobservedTaskException", null);

                    // Log to Firestore for storage
                    LogExceptionToFirestoreAsync(e.Exception, new Dictionary<string, object>
                    {
                        { "handler_type", "UnobservedTaskException" },
                        { "severity", "ERROR" }
                    });
                    
                    // Track exception
                    _telemetry?.TrackException(e.Exception, new Dictionary<string, string>
                    {
                        { "handler", "UnobservedTaskException" },
                        { "severity", "ERROR" }
                    });
                    
                    // Prevent the exception from tearing down the app.
                    // However, usually these should not happen in well-designed apps.
                    e.SetObserved();
                }
            }
            catch (Exception)
            {
                // Never let the handler itself crash the app.
            }
        }

        /// <summary>
        /// Log an exception to Firestore with app and device context.
        /// Use this for caught exceptions you want to track.
        /// Includes error details like type, message, stack trace and attaches user ID.
        /// </summary>
        /// <param name="exception">The exception to log</param>
        /// <param name="additionalData">Optional additional metadata to include</param>
        /// <returns>True if successfully logged, false otherwise</returns>
        public async Task<bool> LogExceptionToFirestoreAsync(Exception exception, Dictionary<string, object> additionalData = null)
        {
            try
            {
                if (exception == null)
                {
                    return false;
                }

                // Get user ID for context (may be null for unauthenticated users)
                var userId = _userDocumentService.GetWindowsDeviceId();

                // Build error data document
                var errorData = BuildErrorData(exception, userId, additionalData);

                // Route through the Functions gateway.
                var request = new Dictionary<string, object>
                {
                    { "reportType", "exception" },
                    { "payload", errorData }
                };
                // The report goes out as a reportType plus payload envelope. The return value is
                // the gateway's success flag, and any thrown error becomes false instead of
                // propagating.
                var result = await WindowsFunctionsGatewayService.Instance
                    .SubmitErrorReportAsync(request);

                return result.IsSuccess;
            }
            catch (Exception)
            {
                // Silently fail - don't trigger recursive exception handling
                return false;
            }
        }

        /// <summary>
        /// Report a download error to Firestore.
        /// Automatically tags as "download_error" category for admin filtering.
        /// </summary>
        public async Task<bool> LogDownloadErrorAsync(
            string errorMessage,
            string version,
            string stage,
            Exception exception = null,
            Dictionary<string, object> additionalData = null)
        {
            try
            {
                var metadata = new Dictionary<string, object>
                {
                    { "error_category", "download_error" },
                    { "download_version", string.IsNullOrWhiteSpace(version) ? "unknown" : version },
                    { "download_stage", string.IsNullOrWhiteSpace(stage) ? "unknown" : stage },
                    { "download_message", string.IsNullOrWhiteSpace(errorMessage) ? "Unknown download error" : errorMessage }
                };

                if (additionalData != null)
                {
                    foreach (var kv in additionalData)
                    {
                        // Caller data is applied after the defaults, so it can override
                        // error_category or the download fields.
                        metadata[kv.Key] = kv.Value;
                    }
                }

                // With no exception supplied, a synthetic one is created. It has never been
                // thrown, so its stack trace is null and the report will show "No stack trace". A
                // null message becomes "Download error"; a blank message is kept as it is.
                var exceptionToReport = exception ?? new Exception(errorMessage ?? "Download error");
                var result = await LogExceptionToFirestoreAsync(exceptionToReport, metadata);

                // Telemetry is recorded even when the gateway submit returned false.
                _telemetry?.TrackEvent("download_error_reported", new Dictionary<string, string>
                {
                    { "version", string.IsNullOrWhiteSpace(version) ? "unknown" : version },
                    { "stage", string.IsNullOrWhiteSpace(stage) ? "unknown" : stage }
                });

                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Synchronously log exception to Firestore.
        /// Used in exception handlers where async is not available.
        /// WARNING: Blocks calling thread - use sparingly!
        /// </summary>
        private bool LogExceptionToFirestoreSync(Exception exception, Dictionary<string, object> additionalData = null)
        {
            try
            {
                var task = LogExceptionToFirestoreAsync(exception, additionalData);
                // Waits at most 5 seconds for the gateway call; on timeout it returns false, and
                // the send keeps running with its result discarded. Because
                // LogExceptionToFirestoreAsync catches its own exceptions, task.Result below
                // yields true or false and does not throw for gateway failures.
                if (!task.Wait(TimeSpan.FromSeconds(5)))
                {
                    Debug.WriteLine("[ErrorReporting] Synchronous logging timed out");
                    return false;
                }
                return task.Result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Build the error data dictionary with all relevant context information.
        /// </summary>
        private Dictionary<string, object> BuildErrorData(Exception exception, string userId, Dictionary<string, object> additionalData)
        {
            var errorData = new Dictionary<string, object>
            {
                { "timestamp", DateTime.UtcNow.ToString("O") },
                { "platform", "Windows" },
                { "app_version", GetAppVersion() },
                { "packaged", AppVersionService.Instance.IsRunningPackaged },
                { "os_version", _userDocumentService.GetDeviceType() },
                { "device_model", _userDocumentService.GetDeviceModel() },
                { "error_type", exception.GetType().Name },
                { "error_message", exception.Message ?? "No message" },
                { "stack_trace", exception.StackTrace ?? "No stack trace" },
                { "source", exception.Source ?? "Unknown" },
                { "reviewed", false }
            };

            // Add user ID if available
            if (!string.IsNullOrEmpty(userId))
            {
                errorData["user_id"] = userId;
            }

            // Add inner exception details if present
            if (exception.InnerException != null)
            {
                errorData["inner_exception_type"] = exception.InnerException.GetType().Name;
                errorData["inner_exception_message"] = exception.InnerException.Message ?? "No message";
            }

            // Add additional caller-provided metadata
            if (additionalData != null)
            {
                foreach (var kv in additionalData)
                {
                    // Caller metadata is merged last and overrides built-in fields with the same
                    // key, including timestamp, user_id and reviewed.
                    errorData[kv.Key] = kv.Value;
                }
            }

            return errorData;
        }

        /// <summary>
        /// Get current app version.
        /// </summary>
        private string GetAppVersion()
        {
            return AppVersionService.Instance.GetCurrentAppVersion();
        }

        // ====================
        // USER FEEDBACK METHODS
        // ====================

        /// <summary>
        /// Log user feedback/bug reports.
        /// Used when user submits feedback through the Feedback dialog.
        /// </summary>
        /// <param name="message">The feedback/bug report from the user</param>
        /// <param name="metadata">Optional additional metadata (screen, action, etc.)</param>
        /// <returns>True if logged successfully, false otherwise</returns>
        public async Task<bool> LogFeedbackAsync(
            string message,
            Dictionary<string, object> metadata = null)
        {
            try
            {
                // Rejects whitespace-only messages as well as null or empty ones, before any
                // device lookup or network call.
                if (string.IsNullOrWhiteSpace(message))
                {
                    Debug.WriteLine("[ErrorReporting] Feedback message cannot be null or empty");
                    return false;
                }

                var userId = _userDocumentService.GetWindowsDeviceId();

                // Build feedback document
                var feedbackData = new Dictionary<string, object>
                {
                    { "timestamp", DateTime.UtcNow.ToString("O") },
                    { "platform", "Windows" },
                    { "app_version", GetAppVersion() },
                    { "os_version", _userDocumentService.GetDeviceType() },
                    { "message", message },
                    { "reviewed", false }
                };

                if (!string.IsNullOrEmpty(userId))
                {
                    feedbackData["user_id"] = userId;
                }

                // Add optional metadata
                if (metadata != null)
                {
                    foreach (var kv in metadata)
                    {
                        // Metadata keys replace built-in feedback fields with the same name, for
                        // example message or timestamp.
                        feedbackData[kv.Key] = kv.Value;
                    }
                }

                // Route through the Functions gateway ("feedback" report type).
                var request = new Dictionary<string, object>
                {
                    { "reportType", "feedback" },
                    { "payload", feedbackData }
                };
                var result = await WindowsFunctionsGatewayService.Instance
                    .SubmitErrorReportAsync(request);

                // A gateway failure returns false without recording telemetry, so the feedback
                // event counts only successful submissions.
                if (!result.IsSuccess)
                {
                    return false;
                }

                _telemetry?.TrackEvent("user_feedback_logged", new Dictionary<string, string>
                {
                    { "user_id", userId ?? "unknown" },
                    { "platform", "Windows" },
                    { "has_metadata", (metadata != null && metadata.Count > 0).ToString().ToLowerInvariant() }
                });

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ErrorReporting] Exception logging feedback: {ex.Message}");
                // Only exceptions thrown inside this method reach this telemetry; a gateway result
                // that reports failure returns earlier without it.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    { "operation", "LogFeedbackAsync" },
                    { "error_type", ex.GetType().Name }
                });
                return false;
            }
        }

        /// <summary>
        /// Get diagnostic information about error reporting setup.
        /// Useful for debugging without database queries.
        /// Returns local state only.
        /// </summary>
        public Dictionary<string, string> GetDiagnosticInfo()
        {
            // This reads only local state. The collection names are reported as labels; the
            // reports themselves are routed through the gateway.
            return new Dictionary<string, string>
            {
                { "handlers_registered", _handlersRegistered.ToString().ToLowerInvariant() },
                { "user_id", _userDocumentService.GetWindowsDeviceId() ?? "(unavailable)" },
                { "app_version", GetAppVersion() },
                { "error_reports_collection", ERROR_REPORTS_COLLECTION },
                { "user_feedback_collection", USER_FEEDBACK_COLLECTION },
                { "user_collection", WINDOWS_USER_DATA_COLLECTION },
                { "gateway_mode", "windows_functions" }
            };
        }

        /// <summary>
        /// Print diagnostics to the debug output.
        /// </summary>
        public void PrintDiagnostics()
        {
            var diag = GetDiagnosticInfo();
            Debug.WriteLine("[ErrorReporting] ═══════ Diagnostic Info ═══════");
            foreach (var kvp in diag)
            {
                Debug.WriteLine($"[ErrorReporting]   {kvp.Key}: {kvp.Value}");
            }
            Debug.WriteLine("[ErrorReporting] ═══════════════════════════════");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.Services
{
    /// <summary>
    /// Firestore Flag Service for Reporting and Flagging Content
    /// This service provides direct Firestore access for flagging content that previously
    /// caused Windows deployment crashes. By moving these operations to use the Google Cloud
    /// Firestore .NET SDK, we eliminate WebView dependencies while maintaining the same
    /// functionality as the iOS JavaScript FlagService.
    /// </summary>
    public class FlagService
    {
        private static readonly object _lockObject = new object();
        private readonly UserDocumentService _userDocumentService;
        private readonly TelemetryService _telemetry;
        private static FlagService? _instance;
        
        /// <summary>
        /// Windows Version-Specific Collection Names
        /// This prevents flags from different app versions from mixing together,
        /// enabling developers to see which version a flag came from and apply
        /// version-specific fixes for users still using older versions.
        /// </summary>
        private const string MISSING_IMAGES_COLLECTION = "Missing Images";
        /// <summary>
        /// Only the Windows-specific names are fixed strings; the per-question collections add the
        /// running app version to the name at runtime.
        /// </summary>
        private const string FLAGGED_SUBJECTS_COLLECTION = "Flagged Subjects: Windows";
        private const string ISSUES_SUGGESTIONS_COLLECTION = "Issues & Suggestions Windows";
        private const string WINDOWS_USER_DATA_COLLECTION = "User Data";
        
        /// <summary>
        /// Dynamic Windows version: number using AppVersionService
        /// Automatically reads from Package.appxmanifest for version management.
        /// </summary>
        private static string WindowsVersionNumber
        {
            // The label is recomputed on every read and never throws; the version service is
            // preferred, with the executing assembly version as the fallback.
            get
            {
                try
                {
                    string actualVersion = AppVersionService.Instance.GetCurrentAppVersion();
                    // For example an app version of 3.2.1 produces "Windows: 3.2.1", which then
                    // forms names like "Flagged Test Questions: Windows: 3.2.1".
                    return $"Windows: {actualVersion}";
                }
                catch
                {
                    // Fallback: assembly version if AppVersionService fails
                    var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
                    return $"Windows: {assemblyVersion}";
                }
            }
        }
        
        // Firebase sub-collection names (preserved from original implementation)
        private const string FLAGGED_TEST_QUESTIONS_SUBCOLLECTION = "Flagged Test Questions";
        private const string FLAGGED_SUBJECTS_SUBCOLLECTION = "Flagged Subjects and Suggestions";
        private const string FLAGGED_LESSONS_SUBCOLLECTION = "Flagged Lessons and Suggestions";
        private const string FLAGGED_TESTS_SUBCOLLECTION = "Flagged Tests and Suggestions";
        private const string FLAGGED_CUSTOM_TESTS_SUBCOLLECTION = "Flagged Custom Tests and Suggestions";
        private const string FLAGGED_LESSON_REVIEW_QUESTIONS_SUBCOLLECTION = "Flagged Lesson Review Questions";
        private const string FLAGGED_SIMULATORS_SUBCOLLECTION = "Flagged Simulators and Suggestions";
        
        /// <summary>
        /// Get version-specific collection names
        /// Creates unique collection names per Windows version to prevent flag mixing
        /// </summary>
        private static string FlaggedTestQuestionsCollectionName => $"Flagged Test Questions: {WindowsVersionNumber}";
        /// <summary>
        /// Built from the same version label, so a flag and the diagnostic output for one run
        /// always name the same version.
        /// </summary>
        private static string FlaggedCustomTestQuestionsCollectionName => $"Flagged Custom Test Questions: {WindowsVersionNumber}";
        
        /// <summary>
        /// Singleton instance for consistent Firestore access across the application
        /// </summary>
        public static FlagService Instance
        {
            get
            {
                // Same double-checked lazy singleton as FirestoreService; the lock prevents two
                // instances from being built concurrently.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new FlagService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        private FlagService()
        {
            _userDocumentService = UserDocumentService.Instance;
            _telemetry = TelemetryService.Instance;
        }
        
        /// <summary>
        /// Flag a missing image - matches iOS FlagService.shared.flagMissingImage
        /// This method replaces the JavaScript SDK calls that were causing Windows crashes.
        /// The .NET Firestore SDK handles this natively without WebView dependencies.
        /// </summary>
        /// <param name="imageName">The name of the missing image (without .png extension)</param>
        /// <returns>True if flag was successfully submitted</returns>
        public async Task<bool> FlagMissingImageAsync(string imageName)
        {
            try
            {
                // Rejected before any call; unlike the other flag methods this one does not
                // require a device id, so missing-image reports still work without one.
                if (string.IsNullOrWhiteSpace(imageName))
                {
                    return false;
                }

                var flagData = new Dictionary<string, object?>
                {
                    { "flagType", "missing_image" },
                    { "imageName", imageName },
                    { "windowsVersionLabel", WindowsVersionNumber }
                };

                // There is no direct Firestore fallback for flags; a gateway failure always
                // returns false.
                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitFlagAsync(flagData);
                if (!gatewayResponse.IsSuccess)
                {
                    return false;
                }

                // Record successful flag submission in telemetry
                _telemetry?.TrackEvent("missing_image_reported", new Dictionary<string, string> {
                    { "image_name", imageName },
                    { "platform", "Windows" },
                    { "version", WindowsVersionNumber }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Record flag submission failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "FlagMissingImageAsync" },
                    { "image_name", imageName ?? "(null)" },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Flag a test question - matches iOS FlagService.shared.flagTestQuestion
        /// This replaces the JavaScript SDK calls that were causing Windows crashes.
        /// </summary>
        /// <param name="questionId">The question's database ID</param>
        /// <param name="issueType">Type of issue (e.g., "Formatting", "Incorrect answers")</param>
        /// <param name="description">User's description of the issue</param>
        /// <param name="questionText">Optional question text for easier reference</param>
        /// <param name="additionalData">Additional context (hintNumber, explanationNumber, etc.)</param>
        /// <returns>True if flag was successfully submitted</returns>
        public async Task<bool> FlagTestQuestionAsync(
            string questionId, 
            string issueType, 
            string description, 
            string? questionText = null, 
            Dictionary<string, object?>? additionalData = null)
        {
            try
            {
                // A device id is required before input is checked, so a missing id rejects the
                // flag even when the question id is valid.
                var userId = _userDocumentService.GetWindowsDeviceId();
                
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }
                
                if (string.IsNullOrWhiteSpace(questionId))
                {
                    return false;
                }
                
                // Blank descriptions are replaced instead of rejected so that a user can submit a
                // flag without typing anything.
                var finalDescription = string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description;
                
                var flagData = new Dictionary<string, object?>
                {
                    { "flagType", "test_question" },
                    { "questionId", questionId },
                    { "issueType", issueType ?? "Other" },
                    { "description", finalDescription },
                    { "questionText", questionText ?? string.Empty },
                    { "additionalData", additionalData ?? new Dictionary<string, object?>() },
                    { "windowsVersionLabel", WindowsVersionNumber }
                };

                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitFlagAsync(flagData);
                if (!gatewayResponse.IsSuccess)
                {
                    return false;
                }

                // Record successful flag submission in telemetry
                _telemetry?.TrackEvent("test_question_flagged", new Dictionary<string, string> {
                    { "question_id", questionId },
                    { "issue_type", issueType ?? "Other" },
                    { "user_id", userId },
                    { "platform", "Windows" }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Record flag submission failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "FlagTestQuestionAsync" },
                    { "question_id", questionId ?? "(null)" },
                    { "issue_type", issueType ?? "(null)" },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Flag a subject - matches iOS FlagService.shared.flagSubject
        /// This replaces JavaScript SDK calls with native .NET Firestore SDK.
        /// </summary>
        /// <param name="subjectName">Name of the flagged subject</param>
        /// <param name="description">User's description of the issue</param>
        /// <param name="userEmail">Optional user email</param>
        /// <param name="userName">Optional user name</param>
        /// <returns>True if flag was successfully submitted</returns>
        public async Task<bool> FlagSubjectAsync(string subjectName, string description, string? userEmail = null, string? userName = null)
        {
            try
            {
                // The device id is only used for telemetry here; it is not included in the flag
                // payload sent to the gateway.
                var userId = _userDocumentService.GetWindowsDeviceId();
                
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }
                
                if (string.IsNullOrWhiteSpace(subjectName))
                {
                    return false;
                }
                
                var finalDescription = string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description;
                
                // Unlike question flags, subject, lesson and simulator flags carry no version
                // label in their payload.
                var flagData = new Dictionary<string, object?>
                {
                    { "flagType", "subject" },
                    { "subjectName", subjectName },
                    { "description", finalDescription },
                    { "userEmail", userEmail ?? string.Empty },
                    { "userName", userName ?? string.Empty }
                };

                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitFlagAsync(flagData);
                if (!gatewayResponse.IsSuccess)
                {
                    return false;
                }

                // Record successful flag submission in telemetry
                _telemetry?.TrackEvent("subject_flagged", new Dictionary<string, string> {
                    { "subject_name", subjectName },
                    { "user_id", userId },
                    { "has_email", (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant() },
                    { "platform", "Windows" }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Record flag submission failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "FlagSubjectAsync" },
                    { "subject_name", subjectName ?? "(null)" },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Flag a lesson - matches iOS FlagService.shared.flagLesson
        /// This replaces JavaScript SDK calls with native .NET Firestore SDK.
        /// </summary>
        /// <param name="lessonName">Name of the flagged lesson</param>
        /// <param name="description">User's description of the issue</param>
        /// <param name="userEmail">Optional user email</param>
        /// <param name="userName">Optional user name</param>
        /// <returns>True if flag was successfully submitted</returns>
        public async Task<bool> FlagLessonAsync(string lessonName, string description, string? userEmail = null, string? userName = null)
        {
            try
            {
                var userId = _userDocumentService.GetWindowsDeviceId();
                
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(lessonName))
                {
                    return false;
                }

                var finalDescription = string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description;

                var flagData = new Dictionary<string, object?>
                {
                    { "flagType", "lesson" },
                    { "lessonName", lessonName },
                    { "description", finalDescription },
                    { "userEmail", userEmail ?? string.Empty },
                    { "userName", userName ?? string.Empty }
                };

                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitFlagAsync(flagData);
                if (!gatewayResponse.IsSuccess)
                {
                    return false;
                }

                // Record successful flag submission in telemetry
                _telemetry?.TrackEvent("lesson_flagged", new Dictionary<string, string> {
                    { "lesson_name", lessonName },
                    { "user_id", userId },
                    { "has_email", (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant() },
                    { "platform", "Windows" }
                });

                return true;
            }
            catch (Exception ex)
            {
                // Record flag submission failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "FlagLessonAsync" },
                    { "lesson_name", lessonName ?? "(null)" },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Flag a simulator - matches iOS FlagService.shared.flagSimulator
        /// This replaces JavaScript SDK calls with native .NET Firestore SDK.
        /// </summary>
        /// <param name="simulatorName">Name of the flagged simulator</param>
        /// <param name="description">User's description of the issue</param>
        /// <param name="userEmail">Optional user email</param>
        /// <param name="userName">Optional user name</param>
        /// <returns>True if flag was successfully submitted</returns>
        public async Task<bool> FlagSimulatorAsync(string simulatorName, string description, string? userEmail = null, string? userName = null)
        {
            try
            {
                var userId = _userDocumentService.GetWindowsDeviceId();
                
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }
                
                if (string.IsNullOrWhiteSpace(simulatorName))
                {
                    return false;
                }
                
                var finalDescription = string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description;
                
                var flagData = new Dictionary<string, object?>
                {
                    { "flagType", "simulator" },
                    { "simulatorName", simulatorName },
                    { "description", finalDescription },
                    { "userEmail", userEmail ?? string.Empty },
                    { "userName", userName ?? string.Empty }
                };

                var gatewayResponse = await WindowsFunctionsGatewayService.Instance.SubmitFlagAsync(flagData);
                if (!gatewayResponse.IsSuccess)
                {
                    return false;
                }

                // Record successful flag submission in telemetry
                _telemetry?.TrackEvent("simulator_flagged", new Dictionary<string, string> {
                    { "simulator_name", simulatorName },
                    { "user_id", userId },
                    { "has_email", (!string.IsNullOrWhiteSpace(userEmail)).ToString().ToLowerInvariant() },
                    { "platform", "Windows" }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // Record flag submission failure in telemetry
                _telemetry?.TrackException(ex, new Dictionary<string, string> {
                    { "operation", "FlagSimulatorAsync" },
                    { "simulator_name", simulatorName ?? "(null)" },
                    { "error_type", ex.GetType().Name }
                });
                
                return false;
            }
        }
        
        /// <summary>
        /// Get diagnostic information about flag service status
        /// Matches iOS FlagService.getDiagnosticInfo
        /// </summary>
        public Dictionary<string, string> GetDiagnosticInfo()
        {
            // A null device id is shown as "(unavailable)" so the dictionary never holds a null
            // value.
            return new Dictionary<string, string>
            {
                { "user_id", _userDocumentService.GetWindowsDeviceId() ?? "(unavailable)" },
                { "windows_version", WindowsVersionNumber },
                { "missing_images_collection", MISSING_IMAGES_COLLECTION },
                { "flagged_questions_collection", FlaggedTestQuestionsCollectionName },
                { "user_collection", WINDOWS_USER_DATA_COLLECTION },
                { "gateway_mode", "windows_functions" }
            };
        }
        
        /// <summary>
        /// Print diagnostic information (equivalent to iOS printDiagnostics)
        /// </summary>
        public void PrintDiagnostics()
        {
            // Builds the diagnostic data, but the loop body is empty, so nothing is written out.
            var info = GetDiagnosticInfo();
            foreach (var kvp in info)
            {
            }
        }
    }
}

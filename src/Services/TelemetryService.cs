/*
 * Sends Application Insights events and exceptions through one shared instance, after stripping
 * personal data from their properties and messages. Initialize reads the connection string from
 * the environment and builds the client. Until that succeeds, IsInitialized is false and
 * TrackEvent, TrackException and TrackEmailEvent return without sending. All of them route
 * properties through SanitizePropertiesForTelemetry, which replaces emails, names, phone numbers
 * and subject identifiers with peppered HMAC-SHA256 prefixes, so with the same pepper the same
 * input always maps to the same token. Failures in the public tracking, flush and dispose methods
 * are caught and dropped.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace QuadeLia.Services
{
    public class TelemetryService
    {
        /// <summary>
        /// Lazily created singleton; the constructor is private, so Instance is the only way to
        /// obtain one.
        /// </summary>
        private static TelemetryService _instance;
        /// <summary>
        /// Guards creation of _instance so two threads reaching Instance at once cannot both
        /// construct it.
        /// </summary>
        private static readonly object _lockObject = new object();
        private TelemetryClient _telemetryClient;
        private TelemetryConfiguration _telemetryConfiguration;
        /// <summary>
        /// Set true only after Initialize has built the client and common properties; tracking
        /// methods read it through IsInitialized.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Name of the environment variable holding the HMAC key for ComputeStableHash; when it is
        /// unset or blank, the fallback constant below is used instead.
        /// </summary>
        private const string TELEMETRY_HASH_PEPPER_ENV = "TELEMETRY_HASH_PEPPER";
        private const string TELEMETRY_HASH_FALLBACK_PEPPER = "YOUR_TELEMETRY_HASH_PEPPER";
        /// <summary>
        /// Matches email-like substrings anywhere in text, ignoring case, with a top-level domain
        /// of 2 to 63 letters; used both to redact inside free text and, by LooksLikeEmailAddress,
        /// to test whether a whole value is an address.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,63}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Normalized keys whose non-placeholder values are hashed as emails even when the value
        /// does not look like an address.
        /// </summary>
        private static readonly HashSet<string> ExplicitEmailKeys = new HashSet<string>
            {
                "to",
                "recipient",
                "useremail",
                "clientemail",
                "consultantemail",
                "adminemail",
                "targetemail",
                "client_email",
                "target_email",
                "usertestemail",
                "admintestemail",
                "clienttestemail",
                "consultanttestemail",
                "useremailaddress",
                "primaryrecipientemail"
            };

        /// <summary>
        /// Normalized keys whose values are hashed as names, unless the value is blank, a
        /// placeholder or boolean-like.
        /// </summary>
        private static readonly HashSet<string> ExplicitNameKeys = new HashSet<string>
            {
                "clientname",
                "username",
                "user_name",
                "client_name"
            };

        /// <summary>
        /// Normalized keys whose values are hashed as phone numbers, under the same exclusions as
        /// names.
        /// </summary>
        private static readonly HashSet<string> ExplicitPhoneKeys = new HashSet<string>
            {
                "phone",
                "phonenumber",
                "phone_number",
                "clientphone"
            };
            
        public static TelemetryService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops a second thread that waited on the lock from building
                // another one.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                            _instance = new TelemetryService();
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// When no client exists yet, this creates one with default configuration only if
        /// initialized; otherwise ??= stores null and the property returns null.
        /// </summary>
        public TelemetryClient Client => _telemetryClient ??= _isInitialized ? new TelemetryClient(TelemetryConfiguration.CreateDefault()) : null;
        /// <summary>
        /// Requires both the flag and a live client, so the client built in Initialize's catch
        /// block never makes this true.
        /// </summary>
        public bool IsInitialized => _isInitialized && _telemetryClient != null;
        
        private TelemetryService() { }
        
        /// <summary>
        /// Each call rereads the environment and builds a fresh configuration and client.
        /// </summary>
        public void Initialize()
        {
            try
            {
                var connectionString = System.Environment.GetEnvironmentVariable("APPINSIGHTS_CONNECTION_STRING");
                // Without a connection string telemetry stays disabled: the method returns quietly
                // and all tracking calls become no-ops.
                if (string.IsNullOrEmpty(connectionString))
                {
                    _isInitialized = false;
                    return;
                }
                
                // Initialize telemetry configuration
                _telemetryConfiguration = TelemetryConfiguration.CreateDefault();
                _telemetryConfiguration.ConnectionString = connectionString;
                
                // Create telemetry client
                _telemetryClient = new TelemetryClient(_telemetryConfiguration);
                
                // Set up common properties
                SetupCommonProperties();
                
                // The client already exists here, which SetupCommonProperties needs, and the flag
                // is set before the startup event because TrackEvent returns early while
                // IsInitialized is false; reversing the order would drop that event.
                _isInitialized = true;
                
                // Track service initialization event
                TrackEvent("TelemetryService_Initialized", new Dictionary<string, string>
                {
                    {"Platform", "Windows"},
                    {"AppVersion", GetAppVersion()}
                });
            }
            catch (Exception)
            {
                // On any setup failure a default-configured client is still assigned, but the flag
                // stays false, so Track methods do nothing while Flush and Dispose still act on
                // that client.
                _isInitialized = false;
                _telemetryClient = new TelemetryClient(TelemetryConfiguration.CreateDefault());
            }
        }
        
        public void TrackEvent(string eventName, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null)
        {
            try
            {
                if (!IsInitialized) return;
                
                // Sanitizing here means every event, including those from TrackEmailEvent, passes
                // through the same redaction; metrics are sent unchanged.
                var sanitizedProperties = SanitizePropertiesForTelemetry(properties);
                
                
                Client?.TrackEvent(eventName, sanitizedProperties, metrics);
            }
            catch (Exception)
            {
                // Silently handle telemetry errors to not impact app functionality
            }
        }
        
        public void TrackException(Exception exception, Dictionary<string, string> properties = null)
        {
            try
            {
                if (!IsInitialized) return;
                
                var sanitizedProperties = SanitizePropertiesForTelemetry(properties);
                // Properties and the exception message are cleaned separately before sending.
                var sanitizedException = SanitizeExceptionIfNeeded(exception);

                Client?.TrackException(sanitizedException, sanitizedProperties, null);
            }
            catch (Exception)
            {
                // Silently handle telemetry errors to not impact app functionality
            }
        }

        /// <summary>
        /// Returns null or the same empty dictionary untouched. Otherwise it builds a new
        /// case-insensitive dictionary, so input keys differing only in case collapse and the later
        /// one wins. Each key is normalized and tested in a fixed order (subject, context,
        /// emailtype, email, name, phone, then free-text email redaction), and the first match
        /// decides the value.
        /// </summary>
        internal Dictionary<string, string> SanitizePropertiesForTelemetry(Dictionary<string, string> properties)
        {
            if (properties == null || properties.Count == 0)
            {
                return properties;
            }

            var sanitizedProperties = new Dictionary<string, string>(properties.Count, StringComparer.OrdinalIgnoreCase);
            // The raw context value, found by exact key name ignoring case, steers
            // InferRecipientType for email keys that carry no role of their own; for example, key
            // to with context Admin_Notification yields admin_ plus a hash.
            var context = GetValueIgnoreCase(properties, "context") ?? string.Empty;

            foreach (var kvp in properties)
            {
                // Null keys and values become empty, so normalization and hashing never see null.
                var key = kvp.Key ?? string.Empty;
                var value = kvp.Value ?? string.Empty;
                // Keys are matched after normalization, so Client-Email and client email both
                // match the explicit key clientemail.
                var lowerKey = NormalizeKeyForMatching(key);

                // Keys that are subject identifiers
                if (lowerKey == "subject")
                {
                    // Subject values are always hashed, even blank ones, since no placeholder test
                    // applies here.
                    sanitizedProperties[key] = $"subject_{ComputeStableHash(value, 12)}";
                    continue;
                }

                // Preserve low-cardinality analytics dimensions
                if (lowerKey == "context")
                {
                    // Context is cut to at most its first two underscore-separated tokens to keep
                    // the dimension low in cardinality.
                    sanitizedProperties[key] = NormalizeContextDimension(value);
                    continue;
                }

                if (lowerKey == "emailtype")
                {
                    sanitizedProperties[key] = NormalizeEmailTypeDimension(value);
                    continue;
                }

                if (ShouldTreatAsEmailField(lowerKey, value))
                {
                    var recipientType = InferRecipientType(lowerKey, context);
                    sanitizedProperties[key] = $"{recipientType}_{ComputeStableHash(value, 12)}";
                    // recipient_type is added once, and only for to or recipient keys; a later
                    // input key with that name, in any case, overwrites it through the indexer.
                    if ((lowerKey == "to" || lowerKey == "recipient") && !sanitizedProperties.ContainsKey("recipient_type"))
                    {
                        sanitizedProperties["recipient_type"] = recipientType;
                    }
                    continue;
                }

                // Name and phone checks run after the email check, so a key like useremail never
                // reaches them.
                if (ShouldTreatAsNameField(lowerKey, value))
                {
                    sanitizedProperties[key] = $"name_{ComputeStableHash(value, 12)}";
                    continue;
                }

                if (ShouldTreatAsPhoneField(lowerKey, value))
                {
                    sanitizedProperties[key] = $"phone_{ComputeStableHash(value, 12)}";
                    continue;
                }

                sanitizedProperties[key] = RedactEmailsInText(value);
            }

            return sanitizedProperties;
        }

        /// <summary>
        /// A null exception becomes a generic placeholder, so TrackException always has something
        /// to send. An exception whose message holds no email is returned as is, with its type,
        /// stack trace and inner exception. Otherwise a plain Exception is built from the type name
        /// and the redacted message, and it carries none of those.
        /// </summary>
        private Exception SanitizeExceptionIfNeeded(Exception exception)
        {
            if (exception == null)
            {
                return new Exception("Unknown telemetry exception");
            }

            var message = exception.Message ?? string.Empty;
            if (!EmailRegex.IsMatch(message))
            {
                return exception;
            }

            var sanitizedMessage = RedactEmailsInText(message);
            return new Exception($"{exception.GetType().Name}: {sanitizedMessage}");
        }

        /// <summary>
        /// Lowercases and drops every character that is not a letter, digit or underscore;
        /// Client-Email becomes clientemail while client_email keeps its underscore, which is why
        /// both spellings appear in the key sets.
        /// </summary>
        private static string NormalizeKeyForMatching(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(key.Length);
            foreach (var c in key)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Linear scan returning the first value whose key equals targetKey ignoring case, or null
        /// when absent.
        /// </summary>
        private static string GetValueIgnoreCase(Dictionary<string, string> properties, string targetKey)
        {
            if (properties == null || properties.Count == 0 || string.IsNullOrWhiteSpace(targetKey))
            {
                return null;
            }

            foreach (var kvp in properties)
            {
                if (string.Equals(kvp.Key, targetKey, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Explicit keys accept any non-placeholder value. Other keys qualify only if they contain
        /// email and the whole trimmed value is an address, so a key such as emailstatus with value
        /// sent is not hashed.
        /// </summary>
        private static bool ShouldTreatAsEmailField(string normalizedKey, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsPlaceholderValue(value))
            {
                return false;
            }

            if (ExplicitEmailKeys.Contains(normalizedKey))
            {
                return true;
            }

            return normalizedKey.Contains("email") && LooksLikeEmailAddress(value);
        }

        /// <summary>
        /// Examples: email_client_welcome gives email_client, welcome gives welcome, and a value
        /// made only of underscores gives unknown.
        /// </summary>
        private static string NormalizeContextDimension(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            var tokens = value.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                return $"{tokens[0]}_{tokens[1]}";
            }

            return tokens.Length == 1 ? tokens[0] : "unknown";
        }

        /// <summary>
        /// Same two-token rule as context, except any value whose first token is Consultation
        /// collapses to Consultation; Consultation_Reminder_24h gives Consultation and
        /// Welcome_Client_V2 gives Welcome_Client.
        /// </summary>
        private static string NormalizeEmailTypeDimension(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            var tokens = value.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return "unknown";
            }

            if (string.Equals(tokens[0], "Consultation", StringComparison.OrdinalIgnoreCase))
            {
                return "Consultation";
            }

            return tokens.Length >= 2 ? $"{tokens[0]}_{tokens[1]}" : tokens[0];
        }

        /// <summary>
        /// Boolean-like values such as true or 1 fall through to the free-text path, so a flag
        /// stored under a name key is not hashed.
        /// </summary>
        private static bool ShouldTreatAsNameField(string normalizedKey, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsPlaceholderValue(value) || IsBooleanLike(value))
            {
                return false;
            }

            return ExplicitNameKeys.Contains(normalizedKey);
        }

        private static bool ShouldTreatAsPhoneField(string normalizedKey, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsPlaceholderValue(value) || IsBooleanLike(value))
            {
                return false;
            }

            return ExplicitPhoneKeys.Contains(normalizedKey);
        }

        /// <summary>
        /// The match must start at index 0 and cover the whole trimmed value; a sentence that
        /// merely contains an address fails.
        /// </summary>
        private static bool LooksLikeEmailAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            var match = EmailRegex.Match(trimmed);
            return match.Success && match.Index == 0 && match.Length == trimmed.Length;
        }

        private static bool IsBooleanLike(string value)
        {
            // bool.TryParse covers true and false in any case; 0 and 1 are added explicitly.
            return bool.TryParse(value, out _) || value == "0" || value == "1";
        }

        /// <summary>
        /// Compares the trimmed, lowercased value against a fixed list; blank also counts as a
        /// placeholder.
        /// </summary>
        private static bool IsPlaceholderValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var normalized = value.Trim().ToLowerInvariant();
            return normalized == "unknown" ||
                   normalized == "none" ||
                   normalized == "not_provided" ||
                   normalized == "not provided" ||
                   normalized == "n/a" ||
                   normalized == "na";
        }

        /// <summary>
        /// Returns the input unchanged, or empty for null, when it holds no address; otherwise each
        /// match is replaced by email_ plus a 12-character hash.
        /// </summary>
        private string RedactEmailsInText(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !EmailRegex.IsMatch(value))
            {
                return value ?? string.Empty;
            }

            return EmailRegex.Replace(value, match => $"email_{ComputeStableHash(match.Value, 12)}");
        }

        private string ComputeStableHash(string rawValue, int outputLength)
        {
            var normalized = (rawValue ?? string.Empty).Trim().ToLowerInvariant();
            var pepper = System.Environment.GetEnvironmentVariable(TELEMETRY_HASH_PEPPER_ENV);
            if (string.IsNullOrWhiteSpace(pepper))
            {
                pepper = TELEMETRY_HASH_FALLBACK_PEPPER;
            }

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(pepper));
            var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(normalized));
            var hashHex = Convert.ToHexString(hashBytes).ToLowerInvariant();
            var effectiveLength = Math.Min(Math.Max(outputLength, 6), hashHex.Length);
            return hashHex.Substring(0, effectiveLength);
        }

        /// <summary>
        /// Key hints win over context and are checked in the order consultant, admin, client, user,
        /// then target or test, so consultanttestemail gives consultant. Context is then checked
        /// the same way, and direct is returned when nothing matches.
        /// </summary>
        private static string InferRecipientType(string normalizedKey, string context)
        {
            if (normalizedKey.Contains("consultant"))
            {
                return "consultant";
            }

            if (normalizedKey.Contains("admin"))
            {
                return "admin";
            }

            if (normalizedKey.Contains("client"))
            {
                return "client";
            }

            if (normalizedKey.Contains("user"))
            {
                return "user";
            }

            if (normalizedKey.Contains("target") || normalizedKey.Contains("test"))
            {
                return "test_target";
            }

            var normalizedContext = (context ?? string.Empty).ToLowerInvariant();
            if (normalizedContext.Contains("consultant"))
            {
                return "consultant";
            }

            if (normalizedContext.Contains("admin"))
            {
                return "admin";
            }

            if (normalizedContext.Contains("client"))
            {
                return "client";
            }

            if (normalizedContext.Contains("user"))
            {
                return "user";
            }

            if (normalizedContext.Contains("telemetrytest") || normalizedContext.Contains("test"))
            {
                return "test_target";
            }

            return "direct";
        }
        
        /// <summary>
        /// Builds EmailType, Success and Platform properties, adds ErrorMessage when present, then
        /// copies additionalProperties over them, so a caller key with the same name replaces a
        /// built-in value. Exactly one of the two metrics is 1. The raw error message is redacted
        /// later, inside TrackEvent.
        /// </summary>
        public void TrackEmailEvent(string emailType, bool success, string errorMessage = null, Dictionary<string, string> additionalProperties = null)
        {
            try
            {
                if (!IsInitialized) return;
                
                var properties = new Dictionary<string, string>
                {
                    {"EmailType", emailType},
                    {"Success", success.ToString()},
                    {"Platform", "Windows"}
                };
                
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    properties["ErrorMessage"] = errorMessage;
                }
                
                if (additionalProperties != null)
                {
                    foreach (var kvp in additionalProperties)
                    {
                        properties[kvp.Key] = kvp.Value;
                    }
                }
                
                var metrics = new Dictionary<string, double>
                {
                    {"EmailsSent", success ? 1 : 0},
                    {"EmailsFailed", success ? 0 : 1}
                };
                
                TrackEvent("EmailService_EmailSent", properties, metrics);
            }
            catch (Exception)
            {
                // Silently handle telemetry errors to not impact app functionality
            }
        }
        
        /// <summary>
        /// Flushes the current client even when IsInitialized is false, such as the fallback client
        /// from a failed Initialize.
        /// </summary>
        public void Flush()
        {
            try
            {
                _telemetryClient?.Flush();
            }
            catch (Exception)
            {
                // Silently handle telemetry errors to not impact app functionality
            }
        }
        
        /// <summary>
        /// Reads the environment again, so the connection-string mark reflects the current
        /// environment rather than what Initialize saw.
        /// </summary>
        public string GetDiagnosticInfo()
        {
            try
            {
                var connectionString = System.Environment.GetEnvironmentVariable("APPINSIGHTS_CONNECTION_STRING");
                var hasConnectionString = !string.IsNullOrEmpty(connectionString);
                
                return $"Initialized: {IsInitialized}, " +
                       $"Connection String: {(hasConnectionString ? "✓" : "✗")}, " +
                       $"Client: {(_telemetryClient != null ? "✓" : "✗")}";
            }
            catch (Exception exc)
            {
                return $"Error getting diagnostic info: {exc.Message}";
            }
        }
        
        /// <summary>
        /// Global properties and the user id are attached to every item this client sends;
        /// Initialize calls this once the client is built.
        /// </summary>
        private void SetupCommonProperties()
        {
            try
            {
                if (_telemetryClient != null)
                {
                    _telemetryClient.Context.GlobalProperties["Platform"] = "Windows";
                    _telemetryClient.Context.GlobalProperties["Application"] = "EvveRa";
                    _telemetryClient.Context.GlobalProperties["Version"] = GetAppVersion();
                    _telemetryClient.Context.User.Id = GetAnonymousUserId();
                }
            }
            catch (Exception)
            {
                // Silently handle telemetry setup errors to not impact app functionality
            }
        }
        
        private string GetAppVersion()
        {
            return AppVersionService.Instance.GetCurrentAppVersion();
        }
        
        /// <summary>
        /// Hashes the machine name with string.GetHashCode and formats its absolute value as eight
        /// uppercase hex digits; if the hash is int.MinValue, Math.Abs throws and the catch returns
        /// User_Unknown.
        /// </summary>
        private string GetAnonymousUserId()
        {
            try
            {
                // Create a simple anonymous ID based on machine name (NOT for actual user tracking)
                var machineHash = (System.Environment.MachineName ?? "Unknown").GetHashCode();
                return $"User_{Math.Abs(machineHash):X8}";
            }
            catch
            {
                return $"User_Unknown";
            }
        }
        
        /// <summary>
        /// Flushes buffered items before disposing the configuration; the client itself is not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Flush();
                _telemetryClient?.Flush();
                _telemetryConfiguration?.Dispose();
            }
            catch (Exception)
            {
                // Silently handle telemetry errors to not impact app functionality
            }
        }
    }
}

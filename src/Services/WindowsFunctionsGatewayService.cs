/*
 * Sends JSON POST requests to named HTTPS cloud functions through one shared HttpClient and wraps
 * each result in a GatewayResponse, so ordinary failures come back as values rather than
 * exceptions. Each public method builds a payload dictionary, replacing null arguments with empty
 * strings, maps or lists, and passes it to PostFunctionAsync. It also passes a flag that decides
 * whether a bearer token is fetched and attached. For authenticated calls, PostFunctionAsync
 * captures the current account session before its first await and checks it again after each
 * await, so a reply that arrives after a sign-out or account swap becomes a 409 failure. Progress
 * batches first pass through a normalization step that copies every document and rewrites
 * recognised date fields as UTC round-trip strings before serialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace QuadeLia.Services
{
    /// <summary>
    /// Small wrapper gateway service for Firebase HTTPS callable functions.
    /// </summary>
    public sealed class WindowsFunctionsGatewayService
    {
        /// <summary>
        /// Each function name is appended to the resolved base URL as the last path segment, so for
        /// example pricing is posted to the base URL followed by /windowsGetPricing.
        /// </summary>
        private const string FUNCTION_GET_CONTENT_VERSION = "windowsGetContentVersion";
        private const string FUNCTION_GET_CONTENT_QUESTIONS = "windowsGetContentQuestions";
        private const string FUNCTION_GET_CONTENT_LESSONS = "windowsGetContentLessons";
        private const string FUNCTION_GET_CONTENT_ORDERING = "windowsGetContentOrdering";
        private const string FUNCTION_GET_CONTENT_PROFILES = "windowsGetContentProfiles";
        private const string FUNCTION_SUBMIT_CONSULTATION = "windowsSubmitConsultation";
        private const string FUNCTION_SUBMIT_FEEDBACK = "windowsSubmitFeedback";
        private const string FUNCTION_LOG_EMAIL_ERROR = "windowsLogEmailError";
        private const string FUNCTION_GET_ENTITLEMENT = "windowsGetEntitlement";
        private const string FUNCTION_LIST_DEVICES = "windowsListDevices";
        private const string FUNCTION_GET_PROGRESS_SNAPSHOT = "windowsGetProgressSnapshot";
        private const string FUNCTION_PUSH_PROGRESS_BATCH = "windowsPushProgressBatch";
        private const string FUNCTION_UPSERT_USER_DOCUMENT = "windowsUpsertUserDocument";
        private const string FUNCTION_SUBMIT_FLAG = "windowsSubmitFlag";
        private const string FUNCTION_SUBMIT_ERROR_REPORT = "windowsSubmitErrorReport";
        private const string FUNCTION_SUBMIT_CONTROLLER_USAGE = "windowsSubmitControllerUsage";
        private const string FUNCTION_SUBMIT_SESSION_ANALYTICS = "windowsSubmitSessionAnalytics";
        private const string FUNCTION_GET_PRICING = "windowsGetPricing";
        private const string FUNCTION_PUSH_ACT_TELEMETRY = "windowsPushACTTelemetry";
        private const string FUNCTION_GET_ADAPTIVE_PROFILE = "windowsGetAdaptiveProfile";

        /// <summary>
        /// Guards only the first creation of the singleton inside Instance.
        /// </summary>
        private static readonly object LockObject = new object();
        private static WindowsFunctionsGatewayService _instance;
        /// <summary>
        /// One client is shared by every call, so all requests reuse its connections and whatever
        /// timeout the factory applies; per-call data such as the bearer header goes on each
        /// HttpRequestMessage instead of the shared client.
        /// </summary>
        private static readonly HttpClient HttpClient = FirebaseHttpClientFactory.Create(
            TimeSpan.FromSeconds(12));

        /// <summary>
        /// Lazily initialized singleton instance of the Service.
        /// </summary>
        public static WindowsFunctionsGatewayService Instance
        {
            get
            {
                // The outer null check skips the lock once the instance exists; the inner check
                // under the lock stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (LockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new WindowsFunctionsGatewayService();
                        }
                    }
                }
                return _instance;
            }
        }

        private WindowsFunctionsGatewayService()
        {
            // Private constructor to enforce singleton pattern
        }

        /// <summary>
        /// Calls windowsGetContentVersion gateway function.
        /// </summary>
        public Task<GatewayResponse> GetContentVersionAsync(
            string channel,
            CancellationToken cancellationToken = default)
        {
            // A null or blank channel falls back to published; any other value is trimmed and
            // lowercased, so " Testing " becomes testing.
            var normalizedChannel = string.IsNullOrWhiteSpace(channel) ? "published" : channel.Trim().ToLowerInvariant();
            var payload = new Dictionary<string, object>
            {
                ["channel"] = normalizedChannel
            };

            // The result is passed as includeAuthToken, so only the testing channel attaches a
            // bearer token; published reads go out anonymously, where the session checks in
            // PostFunctionAsync never fire.
            bool isTestingChannel = string.Equals(
                payload["channel"]?.ToString(),
                "testing",
                StringComparison.OrdinalIgnoreCase);

            return PostFunctionAsync(FUNCTION_GET_CONTENT_VERSION, payload, isTestingChannel, cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetContentQuestions gateway function.
        /// </summary>
        public Task<GatewayResponse> GetContentQuestionsAsync(
            string versionId,
            string subject,
            CancellationToken cancellationToken = default)
        {
            // Null arguments are sent as empty strings rather than left out, so the body always
            // carries both keys.
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId ?? string.Empty,
                ["subject"] = subject ?? string.Empty
            };

            // Content reads other than the testing-channel version probe are sent without a bearer
            // token.
            return PostFunctionAsync(FUNCTION_GET_CONTENT_QUESTIONS, payload, false, cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetContentLessons gateway function.
        /// </summary>
        public Task<GatewayResponse> GetContentLessonsAsync(
            string versionId,
            CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId ?? string.Empty
            };

            return PostFunctionAsync(FUNCTION_GET_CONTENT_LESSONS, payload, false, cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetContentOrdering gateway function.
        /// </summary>
        public Task<GatewayResponse> GetContentOrderingAsync(
            string versionId,
            string documentName,
            CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId ?? string.Empty,
                ["documentName"] = documentName ?? string.Empty
            };

            return PostFunctionAsync(FUNCTION_GET_CONTENT_ORDERING, payload, false, cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetContentProfiles gateway function.
        /// </summary>
        public Task<GatewayResponse> GetContentProfilesAsync(
            string versionId,
            CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId ?? string.Empty
            };

            return PostFunctionAsync(FUNCTION_GET_CONTENT_PROFILES, payload, false, cancellationToken);
        }

        /// <summary>
        /// Calls windowsSubmitConsultation gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitConsultationAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default,
            string expectedUid = null,
            long? expectedGeneration = null)
        {
            // Besides the uid check, a non-null expectedGeneration must equal the Generation of
            // the captured session; otherwise the call fails with 409 before any token is fetched.
            return PostFunctionAsync(
                FUNCTION_SUBMIT_CONSULTATION,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken,
                expectedUid,
                expectedGeneration);
        }

        /// <summary>
        /// Calls windowsSubmitFeedback gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitFeedbackAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default)
        {
            // Sent with a bearer token but with no expectedUid, so only the token and
            // session-change checks guard this call.
            return PostFunctionAsync(
                FUNCTION_SUBMIT_FEEDBACK,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsLogEmailError gateway function.
        /// </summary>
        public Task<GatewayResponse> LogEmailErrorAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default)
        {
            return PostFunctionAsync(
                FUNCTION_LOG_EMAIL_ERROR,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetEntitlement gateway function.
        /// </summary>
        public Task<GatewayResponse> GetEntitlementAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
        {
            // The body starts empty; when expectedUid is given, PostFunctionAsync adds it as the
            // only field, giving for example {"expectedUid":"abc"}.
            return PostFunctionAsync(
                FUNCTION_GET_ENTITLEMENT,
                new Dictionary<string, object>(),
                true,
                cancellationToken,
                expectedUid);
        }

        /// <summary>
        /// Calls windowsListDevices gateway function.
        /// </summary>
        public Task<GatewayResponse> ListDevicesAsync(
            string currentDeviceId,
            CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object>
            {
                ["currentDeviceId"] = currentDeviceId ?? string.Empty
            };

            return PostFunctionAsync(FUNCTION_LIST_DEVICES, payload, true, cancellationToken);
        }

        /// <summary>
        /// Calls windowsGetProgressSnapshot gateway function.
        /// </summary>
        public Task<GatewayResponse> GetProgressSnapshotAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
        {
            // Shares windowsGetProgressSnapshot with GetProgressMetadataAsync; only the body flag
            // differs, includeAct here versus metadataOnly there.
            return PostFunctionAsync(
                FUNCTION_GET_PROGRESS_SNAPSHOT,
                BuildProgressSnapshotPayload(),
                true,
                cancellationToken,
                expectedUid);
        }

        // The full snapshot requests the ACT lane as well.
        internal static Dictionary<string, object> BuildProgressSnapshotPayload()
        {
            return new Dictionary<string, object>
            {
                ["includeAct"] = true
            };
        }

        /// <summary>
        /// Returns whatever the snapshot function answers for a metadataOnly request; the
        /// expectedUid checks and the 409 handling are the same as for the full snapshot.
        /// </summary>
        public Task<GatewayResponse> GetProgressMetadataAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
        {
            return PostFunctionAsync(
                FUNCTION_GET_PROGRESS_SNAPSHOT,
                BuildProgressMetadataPayload(),
                true,
                cancellationToken,
                expectedUid);
        }

        // Metadata-only read: a lightweight probe without the full snapshot lanes.
        internal static Dictionary<string, object> BuildProgressMetadataPayload()
        {
            return new Dictionary<string, object>
            {
                ["metadataOnly"] = true
            };
        }

        /// <summary>
        /// Calls windowsPushProgressBatch gateway function.
        /// </summary>
        public Task<GatewayResponse> PushProgressBatchAsync(
            Dictionary<string, object> categoriesPayload,
            string deviceId,
            bool updateMetadata = true,
            CancellationToken cancellationToken = default,
            string expectedUid = null)
        {
            // Categories are rebuilt rather than sent as given: list values become copies of their
            // map items with date fields rewritten to UTC strings, and list items that are not
            // maps are dropped.
            var normalizedCategories = NormalizeProgressCategoriesPayload(categoriesPayload);
            var payload = new Dictionary<string, object>
            {
                ["categories"] = normalizedCategories,
                ["deviceId"] = deviceId ?? string.Empty,
                ["updateMetadata"] = updateMetadata
            };

            return PostFunctionAsync(
                FUNCTION_PUSH_PROGRESS_BATCH,
                payload,
                true,
                cancellationToken,
                expectedUid);
        }

        /// <summary>
        /// Calls windowsUpsertUserDocument gateway function for root-document merge.
        /// </summary>
        public Task<GatewayResponse> UpsertUserDocumentRootAsync(
            Dictionary<string, object> rootData,
            CancellationToken cancellationToken = default)
        {
            // The operation value tells the shared upsert function which body shape follows;
            // root_merge carries only rootData.
            var payload = new Dictionary<string, object>
            {
                ["operation"] = "root_merge",
                ["rootData"] = rootData ?? new Dictionary<string, object>()
            };

            return PostFunctionAsync(FUNCTION_UPSERT_USER_DOCUMENT, payload, true, cancellationToken);
        }

        /// <summary>
        /// Calls windowsUpsertUserDocument gateway function for subcollection-document merge.
        /// </summary>
        public Task<GatewayResponse> UpsertUserDocumentSubcollectionAsync(
            string subcollection,
            string documentId,
            Dictionary<string, object> documentData,
            CancellationToken cancellationToken = default)
        {
            // subcollection_merge adds the target subcollection and document id beside the data,
            // and null ids are sent as empty strings rather than left out.
            var payload = new Dictionary<string, object>
            {
                ["operation"] = "subcollection_merge",
                ["subcollection"] = subcollection ?? string.Empty,
                ["documentId"] = documentId ?? string.Empty,
                ["documentData"] = documentData ?? new Dictionary<string, object>()
            };

            return PostFunctionAsync(FUNCTION_UPSERT_USER_DOCUMENT, payload, true, cancellationToken);
        }

        /// <summary>
        /// Calls windowsSubmitFlag gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitFlagAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default)
        {
            return PostFunctionAsync(
                FUNCTION_SUBMIT_FLAG,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsSubmitErrorReport gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitErrorReportAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default)
        {
            return PostFunctionAsync(
                FUNCTION_SUBMIT_ERROR_REPORT,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsSubmitControllerUsage gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitControllerUsageAsync(
            Dictionary<string, object> payload,
            CancellationToken cancellationToken = default)
        {
            return PostFunctionAsync(
                FUNCTION_SUBMIT_CONTROLLER_USAGE,
                payload ?? new Dictionary<string, object>(),
                true,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsSubmitSessionAnalytics gateway function.
        /// </summary>
        public Task<GatewayResponse> SubmitSessionAnalyticsAsync(
            string eventId,
            Dictionary<string, object> eventData,
            CancellationToken cancellationToken = default,
            string expectedUid = null,
            long? expectedGeneration = null)
        {
            // eventId and eventData are wrapped under fixed keys. This is the one function whose
            // body PostFunctionAsync does not extend with expectedUid, although the uid and
            // generation checks still apply.
            var payload = new Dictionary<string, object>
            {
                ["eventId"] = eventId ?? string.Empty,
                ["eventData"] = eventData ?? new Dictionary<string, object>()
            };

            return PostFunctionAsync(
                FUNCTION_SUBMIT_SESSION_ANALYTICS,
                payload,
                true,
                cancellationToken,
                expectedUid,
                expectedGeneration);
        }

        /// <summary>
        /// Calls windowsGetPricing gateway function.
        /// </summary>
        public Task<GatewayResponse> GetPricingAsync(CancellationToken cancellationToken = default)
        {
            // Like the content reads, pricing is fetched without a bearer token, so no session
            // capture or uid check applies.
            return PostFunctionAsync(
                FUNCTION_GET_PRICING,
                new Dictionary<string, object>(),
                false,
                cancellationToken);
        }

        /// <summary>
        /// Calls windowsPushACTTelemetry gateway function.
        /// </summary>
        // admitSend (optional): re-validated immediately before the request is dispatched,
        // after token acquisition. A rejected admitSend fails the request locally
        // with send_not_admitted and no request is sent.
        public Task<GatewayResponse> PushACTTelemetryAsync(
            string sessionId,
            List<Dictionary<string, object>> chunks,
            CancellationToken cancellationToken = default,
            string expectedUid = null,
            Func<bool> admitSend = null)
        {
            // admitSend is passed by name because expectedGeneration, which sits before it, is
            // left at its default.
            return PostFunctionAsync(
                FUNCTION_PUSH_ACT_TELEMETRY,
                BuildACTTelemetryPayload(sessionId, chunks),
                true,
                cancellationToken,
                expectedUid,
                admitSend: admitSend);
        }

        /// <summary>
        /// A null session id becomes an empty string and null chunks become an empty list, so the
        /// body always carries both keys.
        /// </summary>
        internal static Dictionary<string, object> BuildACTTelemetryPayload(
            string sessionId,
            List<Dictionary<string, object>> chunks)
        {
            return new Dictionary<string, object>
            {
                ["sessionId"] = sessionId ?? string.Empty,
                ["chunks"] = chunks ?? new List<Dictionary<string, object>>()
            };
        }

        /// <summary>
        /// Calls windowsGetAdaptiveProfile gateway function and, on success, hands the
        /// payload to the full-run host's raw-profile cache. A failure there is swallowed
        /// and never fails the gateway call.
        /// </summary>
        public async Task<GatewayResponse> GetAdaptiveProfileAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null,
            bool testChannel = false)
        {
            // testChannel is not sent with the request; it only travels, together with the
            // payload, to FullRunHost.PreserveRawProfile below.
            var response = await PostFunctionAsync(
                FUNCTION_GET_ADAPTIVE_PROFILE,
                BuildAdaptiveProfilePayload(testChannel),
                true,
                cancellationToken,
                expectedUid);

            // Failed responses carry a default Payload and are returned without touching the
            // cache.
            if (response.IsSuccess)
            {
                try
                {
                    FullRunHost.PreserveRawProfile(response.Payload, testChannel);
                }
                catch
                {
                    // Raw-profile capture is best-effort; never affects this call.
                }
            }
            return response;
        }

        // Empty by design — the body never carries the channel flag.
        internal static Dictionary<string, object> BuildAdaptiveProfilePayload(bool testChannel)
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Builds a new map and leaves the caller's map unchanged. Its keys compare without case,
        /// so when two input keys differ only in case, the one enumerated later overwrites the
        /// earlier one.
        /// </summary>
        private static Dictionary<string, object> NormalizeProgressCategoriesPayload(Dictionary<string, object> categoriesPayload)
        {
            var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Null or empty input yields an empty map, which is still sent under the categories
            // key.
            if (categoriesPayload == null || categoriesPayload.Count == 0)
            {
                return normalized;
            }

            foreach (var category in categoriesPayload)
            {
                // Scalars, and arrays or lists of value types such as int[], are not
                // IEnumerable<object> because variance covers only reference types, so they are
                // copied through unchanged; a List<Dictionary<string, object>> or an object[] does
                // match.
                if (category.Value is not IEnumerable<object> enumerable || category.Value is string)
                {
                    normalized[category.Key] = category.Value;
                    continue;
                }

                var documents = new List<Dictionary<string, object>>();
                foreach (var item in enumerable)
                {
                    // Items that are not string-keyed maps, nulls included, are dropped, so a list
                    // holding a map, 5 and null becomes a one-element list.
                    if (!TryConvertToObjectMap(item, out var documentMap))
                    {
                        continue;
                    }

                    documents.Add(NormalizeProgressDocumentDates(category.Key, documentMap));
                }

                // The rebuilt list replaces the original value even when every item was dropped,
                // which leaves an empty list.
                normalized[category.Key] = documents;
            }

            return normalized;
        }

        private static Dictionary<string, object> NormalizeProgressDocumentDates(
            string categoryKey,
            Dictionary<string, object> document)
        {
            // A shallow copy, so the input document is never modified; nested values other than
            // syncMetadata and uav targets are still shared with it.
            var normalizedDocument = new Dictionary<string, object>(document, StringComparer.Ordinal);
            NormalizeDateField(normalizedDocument, "dateTaken");
            NormalizeDateField(normalizedDocument, "completedAt");
            NormalizeSyncMetadataDateFields(normalizedDocument);

            // Only the uav category has its targets rewritten, and only each target's dateTaken;
            // the category match ignores case, so UAV also qualifies.
            if (string.Equals(categoryKey, "uav", StringComparison.OrdinalIgnoreCase) &&
                normalizedDocument.TryGetValue("targets", out var targetsValue) &&
                targetsValue is IEnumerable<object> targetsEnumerable &&
                targetsValue is not string)
            {
                var normalizedTargets = new List<object>();
                foreach (var item in targetsEnumerable)
                {
                    if (!TryConvertToObjectMap(item, out var targetMap))
                    {
                        // Unlike top-level documents, targets that are not maps are kept in place,
                        // so the list keeps its length and order.
                        normalizedTargets.Add(item);
                        continue;
                    }

                    NormalizeDateField(targetMap, "dateTaken");
                    normalizedTargets.Add(targetMap);
                }

                normalizedDocument["targets"] = normalizedTargets;
            }

            return normalizedDocument;
        }

        private static void NormalizeSyncMetadataDateFields(Dictionary<string, object> document)
        {
            // A missing, null or non-map syncMetadata leaves the document untouched.
            if (!document.TryGetValue("syncMetadata", out var syncMetadataValue) ||
                !TryConvertToObjectMap(syncMetadataValue, out var syncMetadataMap))
            {
                return;
            }

            NormalizeDateField(syncMetadataMap, "createdAt");
            NormalizeDateField(syncMetadataMap, "modifiedAt");
            NormalizeDateField(syncMetadataMap, "syncedAt");
            // The converted map must be written back, because TryConvertToObjectMap returned a new
            // dictionary and the rewritten dates would otherwise be lost.
            document["syncMetadata"] = syncMetadataMap;
        }

        private static void NormalizeDateField(Dictionary<string, object> map, string key)
        {
            // Missing keys, nulls and values that cannot be read as a date keep their original
            // value, so a field holding "n/a" is sent as it was.
            if (!map.TryGetValue(key, out var rawValue) || rawValue == null)
            {
                return;
            }

            if (!TryNormalizeDateValue(rawValue, out var normalizedUtcDate))
            {
                return;
            }

            // Every accepted value has UTC kind at this point, so the round-trip O format writes
            // seven fractional digits and a Z suffix.
            map[key] = normalizedUtcDate.ToString("O", CultureInfo.InvariantCulture);
        }

        private static bool TryNormalizeDateValue(object rawValue, out DateTime normalizedUtcDate)
        {
            // Returns true only for values that convert to a UTC DateTime; a number too small to
            // be a timestamp fails its when guard, falls out of the switch and returns false.
            switch (rawValue)
            {
                case DateTime dateTime:
                    // A DateTime of unspecified kind is treated as local time before conversion,
                    // so the machine's time zone affects the result.
                    normalizedUtcDate = NormalizeToUtcDateTime(dateTime);
                    return true;
                case DateTimeOffset dateTimeOffset:
                    // An offset value already fixes its instant, so its UTC form needs no
                    // assumption.
                    normalizedUtcDate = dateTimeOffset.UtcDateTime;
                    return true;
                case string rawString:
                {
                    // The string is trimmed first, and a blank string breaks out of the switch and
                    // returns false.
                    var value = rawString.Trim();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        break;
                    }

                    // Prefer explicit ISO date/date-time parses so date-only values
                    // are interpreted on a deterministic UTC timeline boundary.
                    if (DateTimeOffset.TryParse(
                            value,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
                            out var parsedDate))
                    {
                        // Text with no offset is read as UTC because of AssumeUniversal; text with
                        // its own offset keeps that offset and is then converted.
                        normalizedUtcDate = parsedDate.UtcDateTime;
                        return true;
                    }

                    // Timestamps may also be stored as epoch units.
                    if (double.TryParse(
                            value,
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out var numericValue) &&
                        TryConvertUnixEpochToUtcDateTime(numericValue, out var unixConvertedDate))
                    {
                        // Reached only when the date parse fails; the numeric text is then judged
                        // by the same magnitude rules as a numeric field.
                        normalizedUtcDate = unixConvertedDate;
                        return true;
                    }

                    break;
                }
                case byte byteValue when TryConvertUnixEpochToUtcDateTime(byteValue, out var convertedByteDate):
                    normalizedUtcDate = convertedByteDate;
                    return true;
                case short shortValue when TryConvertUnixEpochToUtcDateTime(shortValue, out var convertedShortDate):
                    normalizedUtcDate = convertedShortDate;
                    return true;
                case int intValue when TryConvertUnixEpochToUtcDateTime(intValue, out var convertedIntDate):
                    normalizedUtcDate = convertedIntDate;
                    return true;
                case long longValue when TryConvertUnixEpochToUtcDateTime(longValue, out var convertedLongDate):
                    normalizedUtcDate = convertedLongDate;
                    return true;
                case float floatValue when TryConvertUnixEpochToUtcDateTime(floatValue, out var convertedFloatDate):
                    normalizedUtcDate = convertedFloatDate;
                    return true;
                case double doubleValue when TryConvertUnixEpochToUtcDateTime(doubleValue, out var convertedDoubleDate):
                    normalizedUtcDate = convertedDoubleDate;
                    return true;
                // Decimals are converted to double first, so very large decimals lose precision
                // but still go through the same magnitude checks.
                case decimal decimalValue when TryConvertUnixEpochToUtcDateTime((double)decimalValue, out var convertedDecimalDate):
                    normalizedUtcDate = convertedDecimalDate;
                    return true;
            }

            // Callers check the return value before using this MinValue placeholder.
            normalizedUtcDate = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Picks the unit by magnitude: 100,000,000,000 or more is milliseconds, 1,000,000,000 or
        /// more is seconds, and anything smaller is not a timestamp. For example, 1,700,000,000 is
        /// read as seconds, 1,700,000,000,000 as milliseconds, and 999,999,999 returns false.
        /// </summary>
        private static bool TryConvertUnixEpochToUtcDateTime(double rawNumericValue, out DateTime utcDate)
        {
            utcDate = DateTime.MinValue;

            // NaN and infinities are rejected up front, since they cannot be turned into a whole
            // number of seconds or milliseconds.
            if (double.IsNaN(rawNumericValue) || double.IsInfinity(rawNumericValue))
            {
                return false;
            }

            // Negative values are judged by their magnitude, so -1,700,000,000 is read as seconds
            // before the Unix epoch.
            var absoluteValue = Math.Abs(rawNumericValue);

            // Values too large for a long, or outside the range DateTimeOffset accepts, throw
            // inside this block and are turned into false by the catch.
            try
            {
                if (absoluteValue >= 100000000000d)
                {
                    // Fractions are truncated toward zero, so 1,700,000,000,999.9 becomes
                    // 1,700,000,000,999 milliseconds.
                    var milliseconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                    return true;
                }

                if (absoluteValue >= 1000000000d)
                {
                    var seconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                    return true;
                }
            }
            catch
            {
                // Ignore invalid epoch conversions and treat this as non-date data.
                return false;
            }

            // Magnitudes below 1,000,000,000 end here as non-dates.
            return false;
        }

        /// <summary>
        /// Returns a fresh copy with ordinal keys, so callers can rewrite fields without changing
        /// the map they were given; the copy is shallow and does not keep any case-insensitive
        /// comparer of the source.
        /// </summary>
        private static bool TryConvertToObjectMap(object rawValue, out Dictionary<string, object> map)
        {
            if (rawValue is Dictionary<string, object> concreteMap)
            {
                map = new Dictionary<string, object>(concreteMap, StringComparer.Ordinal);
                return true;
            }

            // Other string-keyed dictionary types, such as SortedDictionary<string, object>, take
            // this branch.
            if (rawValue is IDictionary<string, object> dictionaryMap)
            {
                map = new Dictionary<string, object>(dictionaryMap, StringComparer.Ordinal);
                return true;
            }

            // Anything else, null included, returns false with a null map.
            map = null;
            return false;
        }

        private static DateTime NormalizeToUtcDateTime(DateTime dateTime)
        {
            // Unspecified kind is assumed to be local, while a value that is already UTC passes
            // through unchanged.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            }

            if (dateTime.Kind != DateTimeKind.Utc)
            {
                dateTime = dateTime.ToUniversalTime();
            }

            return dateTime;
        }

        private string ResolveFunctionsBaseUrl()
        {
            // Both sources are read on every call and handed to the origin policy, which decides
            // the base URL, so a changed setting or environment value takes effect on the next
            // request.
            var localSettings = ReadLocalSettingsString("firebaseFunctionsBaseUrl");
            var environment = Environment.GetEnvironmentVariable("FIREBASE_FUNCTIONS_BASE_URL");

            return FirebaseFunctionsOriginPolicy.Resolve(localSettings, environment);
        }

        private static string ReadLocalSettingsString(string key)
        {
            // Any exception while reading settings, a missing store and a missing key all give
            // null, so an unavailable store looks the same as an unset value.
            try
            {
                var localSettings = ApplicationData.Current?.LocalSettings;
                if (localSettings == null)
                {
                    return null;
                }

                // Stored values are turned into text with ToString, so a non-string setting still
                // yields a string.
                return localSettings.Values.ContainsKey(key)
                    ? localSettings.Values[key]?.ToString()
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When true, every gateway call fails locally with status 0 before any URL lookup, token
        /// fetch or request.
        /// </summary>
        internal static bool DisableNetworkForTesting
        {
            get; set;
        }

        /// <summary>
        /// Runs every call in a fixed order: test switch, base URL, session capture, uid and
        /// generation checks, token fetch, payload copy, admission gate, send, then parse. The
        /// session is checked again after each await and once before the body is built, so work
        /// that spans a sign-out ends as a 409 failure. Failures come back from Fail with status 0
        /// for local errors, locally chosen 401 or 409 codes, or the HTTP status from the reply;
        /// only cancellation escapes as an exception.
        /// </summary>
        private async Task<GatewayResponse> PostFunctionAsync(
            string functionName,
            Dictionary<string, object> payload,
            bool includeAuthToken,
            CancellationToken cancellationToken,
            string expectedUid = null,
            long? expectedGeneration = null,
            Func<bool> admitSend = null)
        {
            if (DisableNetworkForTesting || FirebaseFunctionsOriginPolicy.IsFunctionsNetworkDisabledForTesting())
            {
                return GatewayResponse.Fail(0, "gateway_disabled_for_tests");
            }

            var baseUrl = ResolveFunctionsBaseUrl();
            var endpoint = baseUrl + "/" + functionName;

            // Authenticated calls are bound to the session they originated under.
            // A response settling after sign-out/swap is discarded.
            var sessions = includeAuthToken ? AuthService.Instance.Sessions : null;
            // Anonymous calls keep a default origin and a null sessions reference, which makes
            // SessionChanged return false for them every time.
            var origin = sessions?.Capture() ?? default;
            // Both pre-checks run before any token fetch, so a caller holding a stale uid fails
            // fast with 409 and sends nothing over the network.
            if (expectedUid != null && !string.Equals(expectedUid, origin.Uid, StringComparison.Ordinal))
            {
                return GatewayResponse.Fail(409, "account_session_changed");
            }
            if (expectedGeneration.HasValue && origin.Generation != expectedGeneration.Value)
            {
                return GatewayResponse.Fail(409, "account_session_changed");
            }

            string idToken = null;
            if (includeAuthToken)
            {
                // The origin policy is asked before the token is fetched, so a blocked base URL
                // never receives a bearer token and the call ends with status 0.
                if (!FirebaseFunctionsOriginPolicy.CanAttachFirebaseBearerToken(baseUrl))
                {
                    return GatewayResponse.Fail(0, "firebase_bearer_token_blocked_for_origin");
                }

                // The token await is a point where the account can change, so the session check
                // follows it at once, before the token itself is inspected.
                idToken = await AuthService.Instance.GetValidIdTokenAsync(forceRefresh: true);
                if (SessionChanged())
                {
                    return GatewayResponse.Fail(409, "account_session_changed");
                }
                // The session check runs first, so a sign-out during the token fetch reports
                // account_session_changed rather than missing_id_token.
                if (string.IsNullOrWhiteSpace(idToken))
                {
                    return GatewayResponse.Fail(401, "missing_id_token");
                }
                // Never attach a bearer whose uid differs from the session the caller expects.
                if (expectedUid != null && !AccountSessionTracker.TokenMatchesAccount(idToken, expectedUid))
                {
                    return GatewayResponse.Fail(409, "account_session_changed");
                }
            }

            try
            {
                // Always false for anonymous calls; for authenticated calls it checks the session
                // again just before the body is built.
                if (SessionChanged())
                {
                    return GatewayResponse.Fail(409, "account_session_changed");
                }

                // The payload is copied so that adding expectedUid never modifies the caller's
                // dictionary; nested maps are still shared.
                var outboundPayload = new Dictionary<string, object>(payload ?? new Dictionary<string, object>());
                // Session analytics keeps its body to eventId and eventData, so for that function
                // expectedUid is used only by the local checks and is not sent.
                if (expectedUid != null && functionName != FUNCTION_SUBMIT_SESSION_ANALYTICS)
                {
                    outboundPayload["expectedUid"] = expectedUid;
                }

                // Object-typed values are serialized by their runtime types, so nested
                // dictionaries, lists and the rewritten date strings appear as ordinary JSON
                // objects, arrays and strings.
                var json = JsonSerializer.Serialize(outboundPayload);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // The bearer is set on this request rather than on the shared client, so
                // concurrent calls for different accounts never see each other's token.
                if (!string.IsNullOrWhiteSpace(idToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                }

                // Immediate-dispatch gate: the admission closure runs after all checks and
                // token acquisition; the send itself follows with no awaited work between.
                if (admitSend != null && !admitSend())
                {
                    return GatewayResponse.Fail(409, "send_not_admitted");
                }

                // Cancellation, including any timeout that surfaces as OperationCanceledException,
                // is rethrown by the catch below rather than turned into a Fail.
                using var response = await HttpClient.SendAsync(request, cancellationToken);
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

                // Discard a response that settled after its account session ended/changed.
                if (SessionChanged())
                {
                    return GatewayResponse.Fail(409, "account_session_changed");
                }

                // Error bodies are read as flat JSON, with no unwrapping of a data object, so a
                // 500 reply of {"data":{"error":"x"}} returns the raw trimmed body as its message.
                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = ExtractErrorMessage(responseBody);
                    return GatewayResponse.Fail((int)response.StatusCode, errorMessage);
                }

                if (string.IsNullOrWhiteSpace(responseBody))
                {
                    // An empty successful body still counts as success, with a default Payload
                    // whose ValueKind is Undefined, so callers must check ValueKind before reading
                    // it.
                    return GatewayResponse.Success((int)response.StatusCode, default);
                }

                using var parsed = JsonDocument.Parse(responseBody);
                var root = parsed.RootElement;
                JsonElement contentRoot = root;

                // Callable-function replies wrap results as {"data": {...}}; when data is an
                // object, the checks below and the returned payload use that inner object, and
                // otherwise the whole root is kept.
                if (contentRoot.ValueKind == JsonValueKind.Object &&
                    contentRoot.TryGetProperty("data", out var nestedDataElement) &&
                    nestedDataElement.ValueKind == JsonValueKind.Object)
                {
                    contentRoot = nestedDataElement;
                }

                // A string error field turns even a 2xx reply into a failure that keeps the HTTP
                // status: 200 with {"error":"quota"} gives Fail(200, "quota").
                if (contentRoot.ValueKind == JsonValueKind.Object &&
                    contentRoot.TryGetProperty("error", out var errorElement) &&
                    errorElement.ValueKind == JsonValueKind.String)
                {
                    return GatewayResponse.Fail((int)response.StatusCode, errorElement.GetString());
                }

                if (contentRoot.ValueKind == JsonValueKind.Object &&
                    contentRoot.TryGetProperty("status", out var statusElement) &&
                    statusElement.ValueKind == JsonValueKind.String)
                {
                    var status = statusElement.GetString() ?? string.Empty;
                    // A status string containing error or fail in any case fails the call, so
                    // "partial_failure" or "Error" fail while "ok" falls through to success; a
                    // status that is not a string is ignored.
                    if (status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        status.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return GatewayResponse.Fail((int)response.StatusCode, status);
                    }
                }

                // Clone is required because the JsonDocument is disposed when this method returns,
                // which would make an element taken straight from it unusable.
                return GatewayResponse.Success((int)response.StatusCode, contentRoot.Clone());
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Everything else, including invalid JSON in a successful body and network errors,
                // is reported as status 0 with the exception's message.
                return GatewayResponse.Fail(0, ex.Message);
            }

            bool SessionChanged()
            {
                // Only authenticated calls have a sessions reference; IsCurrent compares the live
                // session with the origin captured before the first await.
                return sessions != null && !sessions.IsCurrent(origin);
            }
        }

        /// <summary>
        /// Prefers a string error field, then a string message field, and then the trimmed body
        /// itself, so a plain-text reply of " Service Unavailable " becomes Service Unavailable.
        /// </summary>
        private static string ExtractErrorMessage(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                // An empty error body still yields a non-empty message, so an HTTP failure always
                // carries some ErrorMessage text.
                return "request_failed";
            }

            try
            {
                using var parsed = JsonDocument.Parse(responseBody);
                var root = parsed.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("error", out var error) &&
                        error.ValueKind == JsonValueKind.String)
                    {
                        return error.GetString();
                    }

                    if (root.TryGetProperty("message", out var message) &&
                        message.ValueKind == JsonValueKind.String)
                    {
                        return message.GetString();
                    }
                }
            }
            catch
            {
                // Ignore parse errors and return raw response body as-is.
            }

            return responseBody.Trim();
        }

        /// <summary>
        /// Wrapper class for gateway HTTP responses exposing a standard success state.
        /// </summary>
        public sealed class GatewayResponse
        {
            /// <summary>
            /// StatusCode 0 means no HTTP reply was received; a 401 or 409 may be produced locally
            /// by the session and token checks or returned by the server, and ErrorMessage tells
            /// them apart.
            /// </summary>
            public bool IsSuccess { get; }
            public int StatusCode { get; }
            public string ErrorMessage { get; }
            public JsonElement Payload { get; }

            private GatewayResponse(bool isSuccess, int statusCode, string errorMessage, JsonElement payload)
            {
                IsSuccess = isSuccess;
                StatusCode = statusCode;
                // A null message is stored as an empty string, so ErrorMessage is never null.
                ErrorMessage = errorMessage ?? string.Empty;
                Payload = payload;
            }

            public static GatewayResponse Success(int statusCode, JsonElement payload)
            {
                return new GatewayResponse(true, statusCode, string.Empty, payload);
            }

            public static GatewayResponse Fail(int statusCode, string errorMessage)
            {
                // Failures carry a default Payload with ValueKind Undefined, the same as an empty
                // successful reply.
                return new GatewayResponse(false, statusCode, errorMessage, default);
            }
        }
    }
}

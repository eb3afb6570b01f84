/*
 * Registers this install as a device on the signed-in account, deactivates devices, lists them,
 * and watches for the current device being removed. Registration and deactivation post JSON with a
 * bearer ID token through InvokeCloudFunctionAsync, which retries once with the payload wrapped in
 * RodRequest when the factory allows it, and then parse the returned body. After a successful
 * registration, a 60-second timer re-reads the device list through WindowsFunctionsGatewayService.
 * When the current device first reads as inactive, the service stops polling, signs out, sets the
 * gate reason and raises DeviceDeactivated. Listener fields are guarded by _listenerLock, and one
 * static HttpClient serves every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Normally used through Instance, which leaves the three seam fields null so every call falls
    /// back to the app-wide services. The internal constructor fills those fields for registration
    /// only.
    /// </summary>
    public sealed class DeviceManagementService
    {
        /// <summary>
        /// Guards only the lazy creation of the singleton, not any per-instance state.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Shared by every instance and every post, created by the factory with an 8-second
        /// TimeSpan.
        /// </summary>
        private static readonly HttpClient HttpClient = FirebaseHttpClientFactory.Create(TimeSpan.FromSeconds(8));
        /// <summary>
        /// Appended to the resolved functions base URL as the last path segment.
        /// </summary>
        private const string CLOUD_FUNCTION_REGISTER_DEVICE = "windowsRegisterDevice";
        private const string CLOUD_FUNCTION_DEACTIVATE_DEVICE = "windowsDeactivateDevice";
        /// <summary>
        /// Returned in ErrorCode both when the parsed outcome reports the limit and when an error
        /// body contains LIMIT_REACHED or MAX_DEVICES.
        /// </summary>
        public const string ERROR_DEVICE_LIMIT_REACHED = "device_limit_reached";
        public const string ERROR_DEVICE_COOLDOWN_ACTIVE = "device_cooldown_active";
        /// <summary>
        /// Public texts for the UI to show after DeviceDeactivated fires.
        /// </summary>
        public const string DeviceDeactivatedNoticeTitle = "Device Removed";
        public const string DeviceDeactivatedNoticeMessage =
            "This device was removed from your account. For your security, you've been signed out. Sign in again to continue.";

        private static DeviceManagementService? _instance;
        public static DeviceManagementService Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once an instance exists,
                // and the ??= inside the lock keeps a second thread that also saw null from
                // building another instance.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        _instance ??= new DeviceManagementService();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Guards the timer, _listenerUid and the reset of _lastKnownCurrentDeviceIsActive in
        /// StopDeactivationListener.
        /// </summary>
        private readonly object _listenerLock = new();
        private static readonly TimeSpan DevicePollingInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Null means no listener is running; a non-null value together with _listenerUid makes a
        /// repeated start for the same user a no-op.
        /// </summary>
        private Timer? _deactivationPollingTimer;
        private string? _listenerUid;
        /// <summary>
        /// Null means unknown. A false triggers sign-out only when this was not already false, so
        /// null→false and true→false act, but false→false does not.
        /// </summary>
        private bool? _lastKnownCurrentDeviceIsActive;
        /// <summary>
        /// Flag of 0 or 1, set with Interlocked, so only one deactivation sign-out runs at a time.
        /// </summary>
        private int _isHandlingCurrentDeviceDeactivation;

        /// <summary>
        /// All three stay null on the singleton and are filled only by the internal constructor.
        /// </summary>
        private readonly AuthService? _auth;
        private readonly string? _deviceId;
        /// <summary>
        /// When null, RegisterDeviceAsync calls InvokeCloudFunctionAsync instead.
        /// </summary>
        private readonly Func<string, Dictionary<string, object?>, Task<DeviceOperationResult>>? _invokeCloudFunction;

        /// <summary>
        /// Private so outside code reaches the shared instance only through Instance.
        /// </summary>
        private DeviceManagementService()
        {
        }

        /// <summary>
        /// Test seam: the account, the install id and the cloud-function call come from the caller.
        /// </summary>
        internal DeviceManagementService(AuthService auth, string deviceId,
            Func<string, Dictionary<string, object?>, Task<DeviceOperationResult>> invokeCloudFunction)
        {
            _auth = auth;
            _deviceId = deviceId;
            _invokeCloudFunction = invokeCloudFunction;
        }

        /// <summary>
        /// Raised after sign-out once the current device is seen as inactive; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event Action? DeviceDeactivated;

        /// <summary>
        /// The injected id wins; otherwise the install id is read from UserDocumentService each
        /// time this property is read.
        /// </summary>
        public string CurrentDeviceId => _deviceId ?? UserDocumentService.Instance.GetOrCreateInstallDeviceId();

        public async Task<DeviceOperationResult> RegisterDeviceAsync()
        {
            // Anonymous sessions are rejected before any payload is built or any network call is
            // made.
            if ((_auth ?? AuthService.Instance).IsAnonymous)
            {
                return DeviceOperationResult.Fail(
                    "Sign in with an account before registering a device.",
                    "anonymous_session");
            }

            var payload = BuildCurrentDevicePayload();
            // Uses the injected delegate when present, so tests can return a canned body without
            // HTTP.
            var result = await (_invokeCloudFunction ?? InvokeCloudFunctionAsync)(CLOUD_FUNCTION_REGISTER_DEVICE, payload);
            if (!result.IsSuccess)
            {
                // Transport, token and HTTP failures are passed back unchanged, with their own
                // ErrorCode.
                return result;
            }

            // On success, Status carries the raw response body, which is parsed here into status,
            // active flag and counts.
            var outcome = ParseDeviceRegistrationOutcome(result.Status);
            if (string.Equals(outcome.Status, "limit_reached", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the message from naming zero devices: a server maxDevices of 0 reads as "1
                // active devices", while the result still carries the raw MaxDevices.
                var maxDevices = Math.Max(1, outcome.MaxDevices);
                return DeviceOperationResult.Fail(
                    $"This account already has {maxDevices} active devices. Deactivate one in Account Settings and try again.",
                    ERROR_DEVICE_LIMIT_REACHED,
                    outcome.Status,
                    outcome.ActiveDeviceCount,
                    outcome.MaxDevices);
            }

            if (string.Equals(outcome.Status, "cooldown_active", StringComparison.OrdinalIgnoreCase))
            {
                return DeviceOperationResult.Fail(
                    "This device was recently removed. Please wait and try again later.",
                    ERROR_DEVICE_COOLDOWN_ACTIVE,
                    outcome.Status,
                    outcome.ActiveDeviceCount,
                    outcome.MaxDevices);
            }
            // CurrentDeviceActive defaults to true, so only an explicit false reaches here. This
            // is reported with the limit code. An empty or status-less body registers as active.
            if (!outcome.CurrentDeviceActive)
            {
                return DeviceOperationResult.Fail(
                    "This device is not active for your account yet. Deactivate another device and try again.",
                    ERROR_DEVICE_LIMIT_REACHED,
                    outcome.Status,
                    outcome.ActiveDeviceCount,
                    outcome.MaxDevices);
            }

            // StartDeactivationListenerAsync returns early when a timer already runs for this
            // user, so the explicit refresh after it makes sure the active flag is read either
            // way.
            await StartDeactivationListenerAsync();
            await RefreshCurrentDeviceActiveStatusAsync();
            return DeviceOperationResult.Success(
                "Device registered successfully.",
                outcome.Status,
                outcome.ActiveDeviceCount,
                outcome.MaxDevices);
        }

        /// <summary>
        /// Can target any device id, including this one. The refresh after success is what turns
        /// deactivating the current device into a sign-out.
        /// </summary>
        public async Task<DeviceOperationResult> DeactivateDeviceAsync(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return DeviceOperationResult.Fail("Missing device ID.", "missing_device_id");
            }

            // This path reads AuthService.Instance and calls InvokeCloudFunctionAsync directly, so
            // the constructor seams do not affect it.
            if (AuthService.Instance.IsAnonymous)
            {
                return DeviceOperationResult.Fail(
                    "Sign in with an account before managing devices.",
                    "anonymous_session");
            }

            // The id is trimmed so stray whitespace from the UI does not reach the function.
            var payload = new Dictionary<string, object?>
            {
                ["deviceId"] = deviceId.Trim()
            };

            var result = await InvokeCloudFunctionAsync(CLOUD_FUNCTION_DEACTIVATE_DEVICE, payload);
            if (!result.IsSuccess)
            {
                return result;
            }

            // Parsed only to fill the returned status and counts; a failed parse still yields
            // success with MaxDevices 3 and count 0.
            var outcome = ParseDeviceDeactivationOutcome(result.Status);
            // If the deactivated device was this one, this refresh sees it inactive and starts the
            // sign-out flow.
            await RefreshCurrentDeviceActiveStatusAsync();
            return DeviceOperationResult.Success(
                "Device deactivated successfully.",
                outcome.Status,
                outcome.ActiveDeviceCount,
                outcome.MaxDevices);
        }

        /// <summary>
        /// The uid defaults to the signed-in user. Any other uid, or no signed-in user, yields an
        /// empty list without a network call.
        /// </summary>
        public async Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(string? uid = null)
        {
            var targetUid = string.IsNullOrWhiteSpace(uid)
                ? (AuthService.Instance.CurrentUid ?? string.Empty).Trim()
                : uid.Trim();
            if (string.IsNullOrWhiteSpace(targetUid))
            {
                return Array.Empty<RegisteredDevice>();
            }

            var currentUid = (AuthService.Instance.CurrentUid ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(currentUid) || !string.Equals(targetUid, currentUid, StringComparison.Ordinal))
            {
                // Keep this path uid-scoped and avoid unauthorized multi-user reads.
                return Array.Empty<RegisteredDevice>();
            }

            try
            {
                // The request carries CurrentDeviceId and not the uid; the account comes from the
                // gateway's own session.
                var listResponse = await WindowsFunctionsGatewayService.Instance.ListDevicesAsync(CurrentDeviceId);
                if (!listResponse.IsSuccess || listResponse.Payload.ValueKind != JsonValueKind.Object)
                {
                    return Array.Empty<RegisteredDevice>();
                }

                // Newest first by last activity, else registration time. Devices with neither sort
                // last as DateTimeOffset.MinValue.
                return ParseRegisteredDevicesFromPayload(listResponse.Payload)
                    .OrderByDescending(device => device.LastActiveUtc ?? device.RegisteredAtUtc ?? DateTimeOffset.MinValue)
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure gives an empty list, so callers cannot tell an error from an account
                // with no devices.
                return Array.Empty<RegisteredDevice>();
            }
        }

        /// <summary>
        /// Starts a per-user polling timer unless one already runs for the same user. A different
        /// user replaces it; an anonymous session stops it.
        /// </summary>
        public async Task StartDeactivationListenerAsync()
        {
            try
            {
                if (AuthService.Instance.IsAnonymous)
                {
                    StopDeactivationListener();
                    return;
                }

                var uid = (AuthService.Instance.CurrentUid ?? string.Empty).Trim();
                // With no uid, any existing listener is left as it is.
                if (string.IsNullOrWhiteSpace(uid))
                {
                    return;
                }

                lock (_listenerLock)
                {
                    // Same user with a live timer: nothing to do, which makes repeated calls from
                    // registration cheap.
                    if (_deactivationPollingTimer != null && string.Equals(_listenerUid, uid, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                // Stopping first disposes any timer for another user and resets the last-known
                // flag to null, so the refresh just after can treat a false as a change.
                StopDeactivationListener();
                await RefreshCurrentDeviceActiveStatusAsync();
                // The first tick is one interval away because the refresh above just ran. The
                // async lambda runs as a fire-and-forget callback, and
                // PollCurrentDeviceStatusAsync catches its own exceptions.
                var pollingTimer = new Timer(async _ =>
                {
                    await PollCurrentDeviceStatusAsync(uid);
                }, state: null, dueTime: DevicePollingInterval, period: DevicePollingInterval);

                // The timer is published only after it exists, so a racing start for the same user
                // can still see null and build its own.
                lock (_listenerLock)
                {
                    _deactivationPollingTimer = pollingTimer;
                    _listenerUid = uid;
                }

                await Task.CompletedTask;
            }
            catch (Exception)
            {
                // Best-effort listener; startup should never crash on listener failures.
            }
        }

        /// <summary>
        /// Clears state under the lock and disposes outside it. Timer.Dispose does not wait for a
        /// callback already running, so one in-flight poll may still finish.
        /// </summary>
        public void StopDeactivationListener()
        {
            Timer? timerToStop = null;
            lock (_listenerLock)
            {
                timerToStop = _deactivationPollingTimer;
                _deactivationPollingTimer = null;
                _listenerUid = null;
                // Forgetting the last value means the next listener starts from unknown.
                _lastKnownCurrentDeviceIsActive = null;
            }

            timerToStop?.Dispose();
        }

        /// <summary>
        /// The timer captured the uid at start; a tick after the account changed or signed out does
        /// nothing.
        /// </summary>
        private async Task PollCurrentDeviceStatusAsync(string expectedUid)
        {
            try
            {
                var currentUid = (AuthService.Instance.CurrentUid ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(currentUid) || !string.Equals(currentUid, expectedUid, StringComparison.Ordinal))
                {
                    return;
                }

                await RefreshCurrentDeviceActiveStatusAsync();
            }
            catch (Exception)
            {
                // Skip this poll cycle and try again on the next tick.
            }
        }

        /// <summary>
        /// Reads the server's currentDeviceActive flag, or else searches the device list. For
        /// example, with no flag and a list where this id appears without isActive, the device
        /// counts as active (ReadBool defaults to true); an id absent from the list counts as
        /// inactive.
        /// </summary>
        private async Task RefreshCurrentDeviceActiveStatusAsync()
        {
            var response = await WindowsFunctionsGatewayService.Instance.ListDevicesAsync(CurrentDeviceId);
            // A failed or non-object response leaves the last-known value untouched, so network
            // errors never cause a sign-out.
            if (!response.IsSuccess || response.Payload.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var payload = response.Payload;
            var currentDeviceActive = ReadNullableBool(payload, "currentDeviceActive");
            if (!currentDeviceActive.HasValue)
            {
                var devices = ParseRegisteredDevicesFromPayload(payload);
                currentDeviceActive = devices.Any(device =>
                    string.Equals(device.DeviceId, CurrentDeviceId, StringComparison.Ordinal) &&
                    device.IsActive);
            }

            var previousValue = _lastKnownCurrentDeviceIsActive;
            _lastKnownCurrentDeviceIsActive = currentDeviceActive;

            // Acts only on a change to false: true→false or null→false triggers, a repeated false
            // does not.
            if (currentDeviceActive == false && previousValue != false)
            {
                // Not awaited, so the refresh returns while sign-out proceeds; the Interlocked
                // flag stops overlap with another trigger.
                _ = HandleCurrentDeviceDeactivatedAsync();
            }
        }

        private async Task HandleCurrentDeviceDeactivatedAsync()
        {
            // Exchange returns the previous value; 1 means another handler is already running, so
            // this one leaves.
            if (Interlocked.Exchange(ref _isHandlingCurrentDeviceDeactivation, 1) == 1)
            {
                return;
            }

            try
            {
                // Polling stops before sign-out so no further tick can trigger a second run.
                StopDeactivationListener();

                await AuthService.Instance.SignOutAsync();
                // The reason is set after sign-out, so the sign-in gate can tell this case from a
                // normal sign-out.
                AuthService.Instance.SetAuthenticationGateReason("deviceDeactivated");

                try
                {
                    DeviceDeactivated?.Invoke();
                }
                catch (Exception)
                {
                    // UI notification is best effort.
                }
            }
            catch (Exception)
            {
                // Best effort device enforcement flow.
            }
            finally
            {
                // Reset even after failure so a later removal, after signing in again, can be
                // handled.
                Interlocked.Exchange(ref _isHandlingCurrentDeviceDeactivation, 0);
            }
        }

        /// <summary>
        /// Tries the current token first and forces a refresh only when that comes back blank.
        /// </summary>
        private async Task<string?> ResolveDeviceManagementIdTokenAsync()
        {
            var firstAttempt = await AuthService.Instance.GetValidIdTokenAsync();
            if (!string.IsNullOrWhiteSpace(firstAttempt))
            {
                return firstAttempt;
            }

            return await AuthService.Instance.GetValidIdTokenAsync(forceRefresh: true);
        }

        /// <summary>
        /// Returns success with the raw response body in Status, or a failure whose code comes from
        /// the local checks, the redirect rule, an exception, or keywords in the error body.
        /// </summary>
        private async Task<DeviceOperationResult> InvokeCloudFunctionAsync(
            string functionName,
            Dictionary<string, object?> payload)
        {
            // The test switch short-circuits before the URL or a token is read.
            if (FirebaseFunctionsOriginPolicy.IsFunctionsNetworkDisabledForTesting())
            {
                return DeviceOperationResult.Fail(
                    "Device services are disabled for this test run.",
                    "functions_network_disabled_for_tests");
            }

            var baseUrl = ResolveFunctionsBaseUrl();
            // The origin is checked before a token is fetched, so no token is requested for a
            // blocked endpoint.
            if (!FirebaseFunctionsOriginPolicy.CanAttachFirebaseBearerToken(baseUrl))
            {
                return DeviceOperationResult.Fail(
                    "Device services are unavailable for this endpoint.",
                    "firebase_bearer_token_blocked_for_origin");
            }

            var idToken = await ResolveDeviceManagementIdTokenAsync();
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return DeviceOperationResult.Fail(
                    "Could not reach device services. Check your internet and try again.",
                    "missing_id_token");
            }

            var functionUrl = $"{baseUrl}/{functionName}";

            try
            {
                // A null payload is sent as an empty JSON object.
                var rawJsonBody = JsonSerializer.Serialize(payload ?? new Dictionary<string, object?>());
                var primaryAttempt = await PostJsonAsync(functionUrl, rawJsonBody, idToken);
                var primarySuccess = primaryAttempt.IsSuccess;
                var primaryResponse = primaryAttempt.ResponseBody;
                if (primarySuccess)
                {
                    // The body is passed on raw; RegisterDeviceAsync and DeactivateDeviceAsync
                    // parse it. A null body becomes "ok".
                    return DeviceOperationResult.Success(
                        userMessage: "ok",
                        status: primaryResponse ?? "ok");
                }

                // A second attempt is made only for status codes the factory allows. Any other
                // non-2xx code is reported with the redirect code, whatever it was.
                if (!FirebaseHttpClientFactory.ShouldAttemptCallableFallback(primaryAttempt.StatusCode))
                {
                    return DeviceOperationResult.Fail(
                        "Device services returned an unexpected redirect.",
                        "cloud_function_redirect_not_allowed");
                }

                // The same payload wrapped in RodRequest, posted to the same URL with the same
                // token.
                var fallbackRodRawBody = JsonSerializer.Serialize(new RodRequest<Dictionary<string, object?>>(payload ?? new Dictionary<string, object?>()));
                var fallbackAttempt = await PostJsonAsync(functionUrl, fallbackRodRawBody, idToken);
                var fallbackSuccess = fallbackAttempt.IsSuccess;
                var fallbackResponse = fallbackAttempt.ResponseBody;
                if (fallbackSuccess)
                {
                    return DeviceOperationResult.Success(
                        userMessage: "ok",
                        status: fallbackResponse ?? "ok");
                }

                // Only the fallback body is inspected; the primary failure body is dropped. For
                // example, {"error":{"message":"MAX_DEVICES exceeded"}} gives the limit code and
                // the limit message, with the raw body as Status.
                var errorMessage = ExtractCloudFunctionErrorMessage(fallbackResponse);
                return DeviceOperationResult.Fail(
                    MapCloudFunctionErrorToUserMessage(errorMessage),
                    MapCloudFunctionErrorCode(errorMessage),
                    fallbackResponse ?? errorMessage);
            }
            catch (Exception)
            {
                // Any thrown error, such as a timeout or serialization failure, becomes this
                // single code.
                return DeviceOperationResult.Fail(
                    "Could not reach device services. Check your internet and try again.",
                    "cloud_function_exception");
            }
        }

        /// <summary>
        /// Does not throw on non-2xx: it reads the body either way and reports success only for
        /// 200–299 codes.
        /// </summary>
        private async Task<(bool IsSuccess, int StatusCode, string ResponseBody)> PostJsonAsync(
            string url,
            string requestBody,
            string bearerToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            // A null body is sent as "{}".
            request.Content = new StringContent(requestBody ?? "{}", Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            using var response = await HttpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }

        /// <summary>
        /// The four base fields are always present; model and OS version are added only when
        /// non-blank after trimming.
        /// </summary>
        private Dictionary<string, object?> BuildCurrentDevicePayload()
        {
            var payload = new Dictionary<string, object?>
            {
                ["deviceId"] = CurrentDeviceId,
                ["deviceName"] = ResolveDeviceName(),
                ["platform"] = "Windows",
                ["appVersion"] = ResolveAppVersion()
            };

            var deviceModel = (UserDocumentService.Instance.GetDeviceModel() ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(deviceModel))
            {
                payload["deviceModel"] = deviceModel;
            }

            var osVersion = (UserDocumentService.Instance.GetOperatingSystemVersion() ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(osVersion))
            {
                payload["osVersion"] = osVersion;
            }

            return payload;
        }

        /// <summary>
        /// Falls back to "Windows PC" when the machine name is blank.
        /// </summary>
        private static string ResolveDeviceName()
        {
            var machineName = (Environment.MachineName ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(machineName) ? "Windows PC" : machineName;
        }

        /// <summary>
        /// Uses the package version when the app has package identity. Otherwise it uses the
        /// assembly version, then "unknown".
        /// </summary>
        private static string ResolveAppVersion()
        {
            try
            {
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return typeof(DeviceManagementService).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }

        /// <summary>
        /// Defaults match DeviceRegistrationOutcome: active true, count 0, max 3. A blank body
        /// keeps them with a null status.
        /// </summary>
        private DeviceRegistrationOutcome ParseDeviceRegistrationOutcome(string? rawJson)
        {
            var outcome = new DeviceRegistrationOutcome();
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return outcome;
            }

            try
            {
                using var document = JsonDocument.Parse(rawJson);
                // Reads fields from "data" or "result" when the root wraps them, else from the
                // root itself.
                var payload = ExtractFunctionPayload(document.RootElement);

                outcome.Status = ReadString(payload, "status");
                outcome.CurrentDeviceActive = ReadBool(payload, "currentDeviceActive", defaultValue: true);
                outcome.ActiveDeviceCount = ReadInt(payload, "activeDeviceCount", defaultValue: 0);
                outcome.MaxDevices = ReadInt(payload, "maxDevices", defaultValue: 3);
            }
            catch
            {
                // Leave status empty for non-JSON responses.
            }

            // Runs for non-JSON bodies and for JSON without a string status. For example, the text
            // "error: max_devices" upper-cases to contain MAX_DEVICES and becomes limit_reached.
            // rawJson is non-blank here because of the guard above.
            if (string.IsNullOrWhiteSpace(outcome.Status))
            {
                var text = rawJson.ToUpperInvariant();
                if (text.Contains("LIMIT_REACHED") || text.Contains("MAX_DEVICES"))
                {
                    outcome.Status = "limit_reached";
                }
                else if (text.Contains("COOLDOWN"))
                {
                    outcome.Status = "cooldown_active";
                }
            }

            return outcome;
        }

        /// <summary>
        /// Same shape as the registration parser but without the active flag.
        /// </summary>
        private DeviceDeactivationOutcome ParseDeviceDeactivationOutcome(string? rawJson)
        {
            var outcome = new DeviceDeactivationOutcome();
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return outcome;
            }

            try
            {
                using var document = JsonDocument.Parse(rawJson);
                var payload = ExtractFunctionPayload(document.RootElement);

                outcome.Status = ReadString(payload, "status");
                outcome.ActiveDeviceCount = ReadInt(payload, "activeDeviceCount", defaultValue: 0);
                outcome.MaxDevices = ReadInt(payload, "maxDevices", defaultValue: 3);
            }
            catch
            {
                // Leave status empty for non-JSON responses.
            }

            // Keyword fallback: any body containing SUCCESS or OK after upper-casing, such as
            // "ok", becomes "success".
            if (string.IsNullOrWhiteSpace(outcome.Status))
            {
                var text = rawJson.ToUpperInvariant();
                if (text.Contains("SUCCESS") || text.Contains("OK"))
                {
                    outcome.Status = "success";
                }
            }

            return outcome;
        }

        /// <summary>
        /// "data" is checked before "result", so data wins when both are objects. A non-object root
        /// is returned as is.
        /// </summary>
        private static JsonElement ExtractFunctionPayload(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object)
            {
                return data;
            }

            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("result", out var result) &&
                result.ValueKind == JsonValueKind.Object)
            {
                return result;
            }

            return root;
        }

        /// <summary>
        /// Only JSON strings count; numbers or booleans give null. TryGetProperty throws on
        /// non-objects, which the callers catch or avoid by checking for an object first.
        /// </summary>
        private static string? ReadString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Accepts a number that fits in Int32 or a numeric string: 5 or "5" give 5, while 5.5 or
        /// "abc" give the default.
        /// </summary>
        private static int ReadInt(JsonElement element, string propertyName, int defaultValue)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue))
            {
                return intValue;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Accepts JSON true/false or a string bool.TryParse understands, ignoring case, such as
        /// "False"; anything else gives the default.
        /// </summary>
        private static bool ReadBool(JsonElement element, string propertyName, bool defaultValue)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns null rather than a default, so RefreshCurrentDeviceActiveStatusAsync can fall
        /// back to scanning the device list.
        /// </summary>
        private static bool? ReadNullableBool(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// A missing or non-array "devices" gives an empty list; non-object entries are skipped.
        /// </summary>
        private static IReadOnlyList<RegisteredDevice> ParseRegisteredDevicesFromPayload(JsonElement payload)
        {
            var devices = new List<RegisteredDevice>();
            if (!payload.TryGetProperty("devices", out var devicesElement) ||
                devicesElement.ValueKind != JsonValueKind.Array)
            {
                return devices;
            }

            foreach (var device in devicesElement.EnumerateArray())
            {
                if (device.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                devices.Add(MapDeviceFromJsonElement(device));
            }

            return devices;
        }

        /// <summary>
        /// Required strings default to empty, optional ones stay null, and a missing isActive
        /// counts as active.
        /// </summary>
        private static RegisteredDevice MapDeviceFromJsonElement(JsonElement device)
        {
            return new RegisteredDevice
            {
                DeviceId = ReadString(device, "deviceId") ?? string.Empty,
                DeviceName = ReadString(device, "deviceName") ?? string.Empty,
                Platform = ReadString(device, "platform") ?? string.Empty,
                DeviceModel = ReadString(device, "deviceModel"),
                OsVersion = ReadString(device, "osVersion"),
                AppVersion = ReadString(device, "appVersion"),
                IsActive = ReadBool(device, "isActive", defaultValue: true),
                RegisteredAtUtc = ReadDateTimeOffset(device, "registeredAt"),
                LastActiveUtc = ReadDateTimeOffset(device, "lastActive")
            };
        }

        /// <summary>
        /// Parsed with the current culture and converted to UTC; a string without an offset is read
        /// as local time first.
        /// </summary>
        private static DateTimeOffset? ReadDateTimeOffset(JsonElement element, string propertyName)
        {
            var raw = ReadString(element, propertyName);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return DateTimeOffset.TryParse(raw, out var parsed) ? parsed.ToUniversalTime() : null;
        }

        /// <summary>
        /// Reads a base URL from local settings, ignoring errors such as missing package identity,
        /// and from the environment. FirebaseFunctionsOriginPolicy.Resolve decides between them.
        /// </summary>
        private string? ResolveFunctionsBaseUrl()
        {
            string? fromSettings = null;
            try
            {
                if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue("firebaseFunctionsBaseUrl", out var value))
                {
                    fromSettings = value?.ToString();
                }
            }
            catch
            {
            }

            var fromEnv = Environment.GetEnvironmentVariable("FIREBASE_FUNCTIONS_BASE_URL");
            return FirebaseFunctionsOriginPolicy.Resolve(fromSettings, fromEnv);
        }

        /// <summary>
        /// Tries a string "error", then "error.message", then a top-level "message". Non-JSON or
        /// unmatched bodies come back whole, and a blank body becomes "cloud_function_failed".
        /// </summary>
        private string ExtractCloudFunctionErrorMessage(string? responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return "cloud_function_failed";
            }

            try
            {
                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;

                if (root.TryGetProperty("error", out var errorElement))
                {
                    if (errorElement.ValueKind == JsonValueKind.String)
                    {
                        return errorElement.GetString();
                    }

                    if (errorElement.ValueKind == JsonValueKind.Object &&
                        errorElement.TryGetProperty("message", out var messageElement) &&
                        messageElement.ValueKind == JsonValueKind.String)
                    {
                        return messageElement.GetString();
                    }
                }

                if (root.TryGetProperty("message", out var directMessage) &&
                    directMessage.ValueKind == JsonValueKind.String)
                {
                    return directMessage.GetString();
                }
            }
            catch
            {
            }

            return responseBody;
        }

        /// <summary>
        /// Upper-cases and checks substrings in a fixed order, so text with both MAX_DEVICES and
        /// PERMISSION maps to the limit code.
        /// </summary>
        private string MapCloudFunctionErrorCode(string? cloudError)
        {
            var value = (cloudError ?? string.Empty).ToUpperInvariant();
            if (value.Contains("LIMIT_REACHED") || value.Contains("MAX_DEVICES")) return ERROR_DEVICE_LIMIT_REACHED;
            if (value.Contains("COOLDOWN")) return ERROR_DEVICE_COOLDOWN_ACTIVE;
            if (value.Contains("UNAUTHENTICATED") || value.Contains("PERMISSION")) return "auth_invalid";
            if (value.Contains("TIMEOUT") || value.Contains("NETWORK")) return "network_error";
            return "device_management_failed";
        }

        /// <summary>
        /// Uses the same keyword order as MapCloudFunctionErrorCode, so the message always matches
        /// the code.
        /// </summary>
        private string MapCloudFunctionErrorToUserMessage(string? cloudError)
        {
            var value = (cloudError ?? string.Empty).ToUpperInvariant();

            if (value.Contains("LIMIT_REACHED") || value.Contains("MAX_DEVICES"))
            {
                return "You have reached the device limit for this account. Deactivate a device and try again.";
            }

            if (value.Contains("COOLDOWN"))
            {
                return "This device was recently removed. Please wait and try again later.";
            }

            if (value.Contains("UNAUTHENTICATED") || value.Contains("PERMISSION"))
            {
                return "Your session is no longer valid. Please sign in again.";
            }

            if (value.Contains("TIMEOUT") || value.Contains("NETWORK"))
            {
                return "Could not reach device services. Check your internet and try again.";
            }

            return "Device request failed. Please try again.";
        }

        /// <summary>
        /// Immutable; built only through Success or Fail, which default MaxDevices to 3 and the
        /// count to 0.
        /// </summary>
        public sealed class DeviceOperationResult
        {
            private DeviceOperationResult(
                bool isSuccess,
                string userMessage,
                string? errorCode,
                string? status,
                int activeDeviceCount,
                int maxDevices)
            {
                IsSuccess = isSuccess;
                UserMessage = userMessage;
                ErrorCode = errorCode;
                Status = status;
                ActiveDeviceCount = activeDeviceCount;
                MaxDevices = maxDevices;
            }

            public bool IsSuccess { get; }
            public string UserMessage { get; }
            public string? ErrorCode { get; }
            public string? Status { get; }
            public int ActiveDeviceCount { get; }
            public int MaxDevices { get; }

            /// <summary>
            /// ErrorCode is always null on success, and Status defaults to "ok".
            /// </summary>
            public static DeviceOperationResult Success(
                string userMessage,
                string? status = "ok",
                int activeDeviceCount = 0,
                int maxDevices = 3)
            {
                return new DeviceOperationResult(
                    isSuccess: true,
                    userMessage: userMessage,
                    errorCode: null,
                    status: status,
                    activeDeviceCount: activeDeviceCount,
                    maxDevices: maxDevices);
            }

            /// <summary>
            /// A failure always carries an error code, with Status holding extra detail such as the
            /// raw body when present.
            /// </summary>
            public static DeviceOperationResult Fail(
                string userMessage,
                string errorCode,
                string? status = null,
                int activeDeviceCount = 0,
                int maxDevices = 3)
            {
                return new DeviceOperationResult(
                    isSuccess: false,
                    userMessage: userMessage,
                    errorCode: errorCode,
                    status: status,
                    activeDeviceCount: activeDeviceCount,
                    maxDevices: maxDevices);
            }
        }

        /// <summary>
        /// One entry of the listed devices; IsActive is true unless the server sent false.
        /// </summary>
        public sealed class RegisteredDevice
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string Platform { get; set; }
            public string? DeviceModel { get; set; }
            public string? OsVersion { get; set; }
            public string? AppVersion { get; set; }
            public bool IsActive { get; set; }
            public DateTimeOffset? RegisteredAtUtc { get; set; }
            public DateTimeOffset? LastActiveUtc { get; set; }
        }

        /// <summary>
        /// Defaults mirror the parser's, so an empty response reads as an active registration with
        /// no status.
        /// </summary>
        private sealed class DeviceRegistrationOutcome
        {
            public string? Status { get; set; }
            public bool CurrentDeviceActive { get; set; } = true;
            public int ActiveDeviceCount { get; set; }
            public int MaxDevices { get; set; } = 3;
        }

        private sealed class DeviceDeactivationOutcome
        {
            public string? Status { get; set; }
            public int ActiveDeviceCount { get; set; }
            public int MaxDevices { get; set; } = 3;
        }
    }
}

/*
 * Reports controller usage and the active controller profile to the Windows Functions gateway
 * through one shared instance. Both upload methods first need a non-empty Windows device id from
 * UserDocumentService, then build a dictionary body whose "operation" key tells the gateway what
 * to do, send it with SubmitControllerUsageAsync, and return true only when the gateway reports
 * success. Every failure, whether a missing id, bad input, a gateway error or an exception, comes
 * back as false rather than throwing, and success or exceptions are also sent to telemetry when it
 * exists. GetDiagnosticInfo reports the device id alongside the fixed collection names.
 */
using QuadeLia.Controllers.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    public class ControllerUsageService
    {
        private readonly UserDocumentService _userDocumentService;
        /// <summary>
        /// Nullable, and every use goes through ?., so a missing telemetry service only skips
        /// tracking and never fails an upload.
        /// </summary>
        private readonly TelemetryService? _telemetry;

        private static ControllerUsageService? _instance;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// These names are read only by GetDiagnosticInfo; neither request body carries them.
        /// </summary>
        private const string GLOBAL_CONTROLLER_USAGE_COLLECTION = "Controller Usage";
        private const string DEVICE_PROFILE_SUBCOLLECTION = "Device Profiles";
        private const string WINDOWS_USER_DATA_COLLECTION = "User Data";

        public static ControllerUsageService Instance
        {
            get
            {
                // The unlocked check skips the lock once the instance exists, and the ??= inside
                // the lock makes two racing first callers share one instance.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        _instance ??= new ControllerUsageService();
                    }
                }

                return _instance;
            }
        }

        private ControllerUsageService()
        {
            _userDocumentService = UserDocumentService.Instance;
            _telemetry = TelemetryService.Instance;
        }

        public async Task<bool> IncrementUsageAsync(string controllerName)
        {
            try
            {
                // The device id is checked before the name, so a device without an id returns
                // false even for a valid controller name.
                string userId = _userDocumentService.GetWindowsDeviceId();
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(controllerName))
                {
                    return false;
                }

                // For example "Pad/Pro" becomes "Pad-Pro"; this value only goes to telemetry,
                // while the gateway body gets the name as passed.
                string sanitizedName = controllerName.Replace("/", "-");

                var body = new Dictionary<string, object?>
                {
                    ["operation"] = "increment_usage",
                    ["controllerName"] = controllerName
                };

                var result = await WindowsFunctionsGatewayService.Instance.SubmitControllerUsageAsync(body);

                if (!result.IsSuccess)
                {
                    return false;
                }

                _telemetry?.TrackEvent("controller_usage_incremented", new Dictionary<string, string>
                {
                    ["controller_name"] = controllerName,
                    ["sanitized_name"] = sanitizedName,
                    ["user_id"] = userId,
                    ["platform"] = "Windows"
                });

                return true;
            }
            catch (Exception ex)
            {
                // The catch can run before the name check, for example when the device id lookup
                // throws, so the name may still be null here.
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "IncrementUsageAsync",
                    ["controller_name"] = controllerName ?? "(null)",
                    ["error_type"] = ex.GetType().Name
                });

                return false;
            }
        }

        public async Task<bool> UploadActiveControllerProfileAsync(ControllerProfile profile)
        {
            try
            {
                if (profile == null)
                {
                    return false;
                }

                string userId = _userDocumentService.GetWindowsDeviceId();
                if (string.IsNullOrEmpty(userId))
                {
                    return false;
                }

                // Ignoring nulls means unset profile properties are left out of the body entirely
                // instead of being sent as null, and dates go out in ISO form.
                var jsonSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat
                };

                // The profile is serialized and read back as a dictionary so the gateway body
                // stays a plain key-value map; with Newtonsoft, nested objects come back as JSON
                // token objects rather than their original types.
                string profileJson = JsonConvert.SerializeObject(profile, jsonSettings);
                Dictionary<string, object?> profileData = new();
                try
                {
                    profileData = JsonConvert.DeserializeObject<Dictionary<string, object?>>(profileJson);
                }
                catch (JsonException)
                {
                    // A profile whose JSON cannot be read back as an object map is reported as a
                    // failed upload.
                    return false;
                }

                var body = new Dictionary<string, object?>
                {
                    ["operation"] = "upload_active_profile",
                    ["profileData"] = profileData
                };

                var result = await WindowsFunctionsGatewayService.Instance.SubmitControllerUsageAsync(body);

                if (!result.IsSuccess)
                {
                    return false;
                }

                // Boolean mapping flags are lower-cased so telemetry gets "true" or "false" rather
                // than .NET's capitalized text.
                _telemetry?.TrackEvent("controller_profile_uploaded", new Dictionary<string, string>
                {
                    ["profile_name"] = profile.Name,
                    ["profile_id"] = profile.Id.ToString(),
                    ["user_id"] = userId,
                    ["device_count"] = profile.DeviceCount.ToString(),
                    ["has_dlt_mappings"] = profile.HasDLTMappings.ToString().ToLowerInvariant(),
                    ["has_rc_mappings"] = profile.HasRCMappings.ToString().ToLowerInvariant(),
                    ["platform"] = "Windows"
                });

                return true;
            }
            catch (Exception ex)
            {
                _telemetry?.TrackException(ex, new Dictionary<string, string>
                {
                    ["operation"] = "UploadActiveControllerProfileAsync",
                    ["profile_name"] = profile?.Name ?? "(null)",
                    ["error_type"] = ex.GetType().Name
                });

                return false;
            }
        }

        public Dictionary<string, string> GetDiagnosticInfo()
        {
            // A missing device id shows as "(unavailable)" so the dictionary never holds a null
            // value for it.
            return new Dictionary<string, string>
            {
                ["user_id"] = _userDocumentService.GetWindowsDeviceId() ?? "(unavailable)",
                ["global_collection"] = GLOBAL_CONTROLLER_USAGE_COLLECTION,
                ["profile_subcollection"] = DEVICE_PROFILE_SUBCOLLECTION,
                ["user_collection"] = WINDOWS_USER_DATA_COLLECTION,
                ["gateway_mode"] = "windows_functions"
            };
        }

        public void PrintDiagnostics()
        {
            var info = GetDiagnosticInfo();
            foreach (var pair in info)
            {
            }
        }
    }
}

/*
 * Tracks one app-usage session and sends its events, each tagged with the signed-in account, to an
 * analytics upload gateway. A process-wide singleton holds the session state: ReportAppOpenedAsync
 * opens the session, queues the opening event and starts an hourly heartbeat timer, and
 * ReportAppClosedAsync stops the timer and sends a duration event. CreateSessionEvent builds every
 * event, and UploadSessionEventAsync drops it unless it has a non-blank uid whose account snapshot
 * is still current. Schema events can be reported at once or through delegates that capture the
 * account owner up front, so later calls made after that account is no longer current are
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models.Analytics;

namespace QuadeLia.Services.Analytics;

/// <summary>
/// Reports every analytics event from the currently owned account session.
/// Uploads go exclusively through the authenticated gateway integration.
/// </summary>
public class UserSessionAnalyticsReporter
{
    /// <summary>
    /// Created lazily by Instance. It lives for the rest of the process, so session state is shared
    /// by every caller.
    /// </summary>
    private static UserSessionAnalyticsReporter _instance;
    private static readonly object _lockObject = new object();
    
    private readonly DeviceInfoProvider _deviceInfoProvider;
    private readonly TelemetryService _telemetryService;

    /// <summary>
    /// All changes to this field are made under _sessionGate. Nothing in this class sets it back to
    /// 0, so once a session is closing, a later open call returns early.
    /// </summary>
    private int _sessionState; // 0 = closed, 1 = open, 2 = closing
    private readonly object _sessionGate = new object();
    private string _currentSessionId;
    private DateTime _sessionStartTime;
    /// <summary>
    /// Only heartbeats read this flag. Minimize and restore just toggle it and send nothing.
    /// </summary>
    private bool _isAppMinimized;
    private DateTime _lastHeartbeatTime;
    
    private System.Threading.Timer _heartbeatTimer;
    private const int HEARTBEAT_INTERVAL_MINUTES = 60;
    /// <summary>
    /// 60 × 60 × 1000 = 3,600,000 ms, used both as the first-fire delay and as the period.
    /// </summary>
    private const int HEARTBEAT_INTERVAL_MS = HEARTBEAT_INTERVAL_MINUTES * 60 * 1000;

    public static UserSessionAnalyticsReporter Instance
    {
        get
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that raced past the outer test from each creating
            // one.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new UserSessionAnalyticsReporter();
                    }
                }
            }
            return _instance;
        }
    }

    private UserSessionAnalyticsReporter()
    {
        _deviceInfoProvider = DeviceInfoProvider.Instance;
        _telemetryService = TelemetryService.Instance;
    }

    #region Session Event Tracking

    /// <summary>
    /// Report app opened event
    /// </summary>
    public async Task ReportAppOpenedAsync()
    {
        try
        {
            // The state test and the state change happen under one lock, so two concurrent open
            // calls cannot both start a session.
            lock (_sessionGate)
            {
                if (_sessionState != 0)
                {
                    return;
                }

                // Start time, session id and last-heartbeat time are all set before
                // CreateSessionEvent runs, so the opening event already carries the new session
                // id.
                _sessionState = 1;
                _sessionStartTime = DateTime.UtcNow;
                _currentSessionId = GenerateSessionId();
                _isAppMinimized = false;
                _lastHeartbeatTime = _sessionStartTime;

                // Start the analytics event before enabling scheduled heartbeats.
                var sessionEvent = CreateSessionEvent(SessionEventType.AppOpened);
                // An await is not allowed inside a lock, so the upload is started without waiting
                // for it. UploadSessionEventAsync catches its own exceptions, so nothing is lost
                // unobserved.
                _ = UploadSessionEventAsync(sessionEvent);
                StartHeartbeatTimer();
            }
        }
        catch (Exception ex)
        {
            LogAnalyticsError("ReportAppOpened", ex);
        }
    }

    /// <summary>
    /// Report app closed event
    /// </summary>
    public async Task ReportAppClosedAsync()
    {
        try
        {
            lock (_sessionGate)
            {
                // Only an open session (state 1) can close. A repeated close call, or one made
                // before any open, returns with no event.
                if (_sessionState != 1)
                {
                    return;
                }

                // Setting state 2 inside the lock also stops the heartbeat callback, which checks
                // for state 1 before it sends.
                _sessionState = 2;
                StopHeartbeatTimer();
            }

            // Whole seconds, truncated by the cast. For example, 90.7 elapsed seconds gives 90.
            var sessionDuration = (int)(DateTime.UtcNow - _sessionStartTime).TotalSeconds;
            
            var sessionEvent = CreateSessionEvent(SessionEventType.AppClosed);
            sessionEvent.SchemaEventTypeOverride = "session_ended";
            sessionEvent.SessionDurationSeconds = sessionDuration;
            sessionEvent.Params = new Dictionary<string, object>
            {
                { "duration_sec", sessionDuration },
            };
            
            // This upload is awaited, unlike the open and heartbeat uploads, so a caller that
            // awaits this method waits until the closing event has been sent.
            await UploadSessionEventAsync(sessionEvent);
        }
        catch (Exception ex)
        {
            LogAnalyticsError("ReportAppClosed", ex);
        }
    }

    /// <summary>
    /// Report app minimized event
    /// </summary>
    public async Task ReportAppMinimizedAsync()
    {
        try
        {
            if (!_isAppMinimized)
            {
                _isAppMinimized = true;
            }
        }
        catch (Exception ex)
        {
            LogAnalyticsError("ReportAppMinimized", ex);
        }
    }

    /// <summary>
    /// Report app restored event
    /// </summary>
    public async Task ReportAppRestoredAsync()
    {
        try
        {
            if (_isAppMinimized)
            {
                _isAppMinimized = false;
            }
        }
        catch (Exception ex)
        {
            LogAnalyticsError("ReportAppRestored", ex);
        }
    }

    /// <summary>
    /// Report heartbeat to confirm session is still active
    /// </summary>
    public async Task ReportHeartbeatAsync()
    {
        try
        {
            // Runs from the timer thread without the session lock. It sends only while the session
            // is open and the app is not minimized.
            if (!_isAppMinimized && _sessionState == 1)
            {
                var now = DateTime.UtcNow;
                // Measured from the previous heartbeat, or from the session start for the first
                // one. With the 60-minute timer it is about 60.
                var timeSinceLastHeartbeat = (now - _lastHeartbeatTime).TotalMinutes;
                _lastHeartbeatTime = now;

                var sessionEvent = CreateSessionEvent(SessionEventType.AppHeartbeat);
                sessionEvent.SchemaEventTypeOverride = "session_heartbeat";
                sessionEvent.Metadata["timeSinceLastHeartbeat"] = timeSinceLastHeartbeat;
                sessionEvent.Metadata["totalSessionMinutes"] = (now - _sessionStartTime).TotalMinutes;
                
                _ = UploadSessionEventAsync(sessionEvent);
            }
        }
        catch (Exception ex)
        {
            LogAnalyticsError("ReportHeartbeat", ex);
        }
    }

    /// <summary>
    /// The owner is captured at call time, so the event belongs to whichever account is current
    /// right now.
    /// </summary>
    public Task ReportSchemaEventAsync(
        string eventType,
        Dictionary<string, object> parameters = null)
    {
        return ReportOwnedSchemaEventAsync(
            eventType,
            parameters,
            AuthService.Instance.Sessions.Capture());
    }

    /// <summary>
    /// The owner is taken once, when the delegate is made. Calls made through the delegate after
    /// that account stops being current are dropped by ReportOwnedSchemaEventAsync.
    /// </summary>
    internal Func<string, Dictionary<string, object>, Task> CaptureRunReporter()
    {
        var owner = AuthService.Instance.Sessions.Capture();
        return (name, values) => ReportOwnedSchemaEventAsync(
            name,
            values,
            owner);
    }

    internal Func<string, Dictionary<string, object>, Task> CaptureRunReporter(
        AccountSessionTracker.Snapshot owner)
    {
        return (name, values) => ReportOwnedSchemaEventAsync(
            name,
            values,
            owner);
    }

    private async Task ReportOwnedSchemaEventAsync(
        string eventType,
        Dictionary<string, object> parameters,
        AccountSessionTracker.Snapshot owner)
    {
        try
        {
            // Blank uids and stale owners are rejected before any event is built.
            if (string.IsNullOrWhiteSpace(owner.Uid) ||
                !AuthService.Instance.Sessions.IsCurrent(owner))
            {
                return;
            }

            // Shallow copy, so later changes to the caller's dictionary do not change what is
            // uploaded. The values themselves are shared.
            Dictionary<string, object> immutableParameters = parameters == null
                ? null
                : new Dictionary<string, object>(parameters);
            // AppOpened only supplies EventType and the event-id prefix. The caller's name goes in
            // SchemaEventTypeOverride.
            SessionEvent sessionEvent = CreateSessionEvent(
                SessionEventType.AppOpened);
            // CreateSessionEvent takes its own fresh snapshot. Checking the owner again makes sure
            // the account did not change while the event was being built.
            if (!AuthService.Instance.Sessions.IsCurrent(owner)) return;
            sessionEvent.SchemaEventTypeOverride = eventType;
            sessionEvent.Params = immutableParameters;
            await UploadSessionEventAsync(sessionEvent);
        }
        catch (Exception ex)
        {
            LogAnalyticsError($"ReportSchemaEvent({eventType})", ex);
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Create session event
    /// </summary>
    private SessionEvent CreateSessionEvent(SessionEventType eventType)
    {
        // Uid and Generation come from this capture, and UploadSessionEventAsync later checks that
        // same pair against the current session.
        AccountSessionTracker.Snapshot authSnapshot =
            AuthService.Instance.Sessions.Capture();
        var now = DateTime.UtcNow;

        DeviceInfo deviceInfo = _deviceInfoProvider.GetDeviceInfo();
        var localDeviceId = deviceInfo?.UserId ?? "unknown";
        // The uid is trimmed, and an all-whitespace uid counts as absent. In that case Uid is
        // null, IdentitySource is "legacy_user_id", and the upload step later drops the event.
        var firebaseUid = (authSnapshot.Uid ?? string.Empty).Trim();
        var identitySource = string.IsNullOrWhiteSpace(firebaseUid)
            ? "legacy_user_id"
            : "firebase_auth_uid";

        // DayKey is the UTC date. SessionId is null for events made before any session opens.
        return new SessionEvent
        {
            AccountGeneration = authSnapshot.Generation,
            EventId = GenerateEventId(eventType, now),
            EventType = eventType,
            Timestamp = now,
            DayKey = now.ToString("yyyy-MM-dd"),
            SessionId = _currentSessionId,
            DatabaseVersion = _deviceInfoProvider.GetDatabaseVersion(),
            DatabaseVersionReadable = _deviceInfoProvider.GetReadableDatabaseVersion(),
            AppVersion = _deviceInfoProvider.GetAppVersion(),
            AppBuild = _deviceInfoProvider.GetAppBuild(),
            Platform = "Windows",

            Uid = string.IsNullOrWhiteSpace(firebaseUid)
                ? null
                : firebaseUid,
            SessionUserId = localDeviceId,
            IdentitySource = identitySource,

            DeviceInfo = deviceInfo != null ? new DeviceInfo
            {
                DeviceModel = deviceInfo.DeviceModel,
                OSVersion = deviceInfo.OSVersion,
                UserId = deviceInfo.UserId
            } : null,

            Metadata = new Dictionary<string, object>()
        };
    }

    /// <summary>
    /// Generate session ID
    /// </summary>
    private string GenerateSessionId()
    {
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        // The first 8 hex digits of a GUID, added so that two ids made in the same second still
        // differ.
        var random = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"session_{timestamp}_{random}";
    }

    /// <summary>
    /// Generate event ID
    /// </summary>
    private string GenerateEventId(SessionEventType eventType, DateTime timestamp)
    {
        // Gives, for example, "appheartbeat_" followed by a 14-digit UTC timestamp and 8 hex
        // digits.
        var eventTypeStr = eventType.ToString().ToLower();
        var timestampStr = timestamp.ToString("yyyyMMddHHmmss");
        var random = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"{eventTypeStr}_{timestampStr}_{random}";
    }

    /// <summary>
    /// Upload session event
    /// </summary>
    private async Task UploadSessionEventAsync(SessionEvent sessionEvent)
    {
        try
        {
            // Ownership is rebuilt from the event's own fields, so the check uses the account that
            // was current when the event was created, not when it is sent.
            var ownership = new AccountSessionTracker.Snapshot(
                sessionEvent.Uid,
                sessionEvent.AccountGeneration);
            if (string.IsNullOrWhiteSpace(ownership.Uid) ||
                !AuthService.Instance.Sessions.IsCurrent(ownership))
            {
                return;
            }

            var documentData = sessionEvent.ToFirestoreDocument();
            // The expected uid and generation go to the gateway along with the document.
            var response = await WindowsFunctionsGatewayService.Instance.SubmitSessionAnalyticsAsync(
                sessionEvent.EventId,
                documentData,
                expectedUid: ownership.Uid,
                expectedGeneration: ownership.Generation);

            // Failed responses are not reported. Only successes are recorded in telemetry.
            if (response.IsSuccess)
            {
                _telemetryService?.TrackEvent("session_event_uploaded", new Dictionary<string, string>
                {
                    { "event_type", sessionEvent.EventType.ToString() },
                    { "session_id", sessionEvent.SessionId },
                    { "database_version", sessionEvent.DatabaseVersion },
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions stop here and are not rethrown, so fire-and-forget callers never see a
            // failure.
            _telemetryService?.TrackException(ex, new Dictionary<string, string>
            {
                { "operation", "UploadSessionEvent" },
                { "event_type", sessionEvent.EventType.ToString() }
            });
        }
    }

    #endregion

    #region Heartbeat Timer

    private void StartHeartbeatTimer()
    {
        try
        {
            // Stopping first means a second start never leaves an earlier timer running.
            StopHeartbeatTimer(); // stop existing one first

            // The async lambda gives an async void callback. ReportHeartbeatAsync catches its own
            // exceptions, so none escape on the timer thread.
            _heartbeatTimer = new System.Threading.Timer(async (state) => 
            {
                await ReportHeartbeatAsync();
            }, null, HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
        }
        catch (Exception ex)
        {
            LogAnalyticsError("StartHeartbeatTimer", ex);
        }
    }

    private void StopHeartbeatTimer()
    {
        try
        {
            // Nulling the field after Dispose lets the diagnostics report that the timer is
            // inactive.
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }
        }
        catch (Exception ex)
        {
            LogAnalyticsError("StopHeartbeatTimer", ex);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Log analytics error
    /// </summary>
    private void LogAnalyticsError(string operation, Exception ex)
    {
        _telemetryService?.TrackException(ex, new Dictionary<string, string>
        {
            { "component", "UserSessionAnalyticsReporter" },
            { "operation", operation }
        });
    }

    #endregion

    #region Debugging and Diagnostics

    /// <summary>
    /// Print session diagnostic information
    /// </summary>
    public void PrintSessionDiagnostics()
    {
        var sessionDuration = _sessionStartTime != DateTime.MinValue 
            ? (DateTime.UtcNow - _sessionStartTime).TotalMinutes 
            : 0;
        
        _deviceInfoProvider.PrintDiagnostics();
    }

    /// <summary>
    /// Get session diagnostic information as dictionary
    /// </summary>
    public Dictionary<string, string> GetDiagnosticInfo()
    {
        // Times are shown in UTC. A start time that was never set prints as DateTime.MinValue.
        var info = new Dictionary<string, string>
        {
            { "session_id", _currentSessionId ?? "" },
            { "session_start", _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss") },
            { "is_minimized", _isAppMinimized.ToString() },
            { "last_heartbeat", _lastHeartbeatTime.ToString("yyyy-MM-dd HH:mm:ss") },
            { "heartbeat_timer_active", (_heartbeatTimer != null).ToString() },
            { "firebase_available", FirebaseInitializer.IsAvailable.ToString() }
        };
        
        // Duration is added only once a session has started, since MinValue means no start time.
        if (_sessionStartTime != DateTime.MinValue)
        {
            var duration = DateTime.UtcNow - _sessionStartTime;
            info.Add("current_duration_minutes", duration.TotalMinutes.ToString("F1"));
        }
        
        var deviceDiagnostics = _deviceInfoProvider.GetDiagnosticInfo();
        foreach (var kvp in deviceDiagnostics)
        {
            // The indexer is used instead of Add, so a device key that collides with an existing
            // key overwrites it and does not throw.
            info[$"device_{kvp.Key}"] = kvp.Value;
        }
        
        return info;
    }

    #endregion
}

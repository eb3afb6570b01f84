/*
 * Moves a finished run's telemetry into the local store, then drains that store by pushing each
 * uploadable item through the gateway. Every outside effect goes through the delegates in
 * ACTTelemetryDependencies, which default to the app's own services. Only one drain loop runs at a
 * time: a flush that arrives mid-drain asks the loop for one more pass and gets the same
 * completion task. During a pass, an item is removed when its push is confirmed, when it yields no
 * chunks, or when the gateway replies 400. Any other reply ends the pass and leaves the item
 * queued.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>Every outside effect the ACT telemetry queue and drain depend on, as replaceable
/// delegates that default to the app's own services.</summary>
internal sealed class ACTTelemetryDependencies
{
    internal Func<bool> GateOn { get; set; } = () => true;
    internal Func<AccountSessionTracker.Snapshot> CaptureSession { get; set; } =
        () => AuthService.Instance.Sessions.Capture();
    internal Func<AccountSessionTracker.Snapshot, bool> IsCurrent { get; set; } =
        session => AuthService.Instance.Sessions.IsCurrent(session);
    internal Func<bool> IsAnonymous { get; set; } = () => AuthService.Instance.IsAnonymous;
    internal Func<bool> IsACTPaused { get; set; } = () => ProgressSyncManager.Instance.IsACTSyncPaused;
    internal Func<bool> IsRunActive { get; set; } = () => ACTProfileStore.Shared.IsRunActive;
    internal Func<Func<Task>, Task<bool>> RunLocalWrite { get; set; } =
        write => ProgressSyncManager.Instance.RunACTLocalWriteAsync(write);
    internal Func<ACTDataService> Store { get; set; } = () => new ACTDataService();
    internal Func<string, List<Dictionary<string, object?>>, string?, Func<bool>,
        Task<WindowsFunctionsGatewayService.GatewayResponse>> Push { get; set; } =
        (sessionId, chunks, ownerUid, admitSend) => ProgressSyncManager.Instance.TrackACTPushAsync(
            () => WindowsFunctionsGatewayService.Instance.PushACTTelemetryAsync(
                sessionId, chunks, default, ownerUid, admitSend));
    internal Func<string> AppVersion { get; set; } = () => AppVersionService.Instance.GetCurrentAppVersion();
}

public sealed class ACTTelemetryService
{
    public static ACTTelemetryService Instance { get; } = new(new());

    private readonly ACTTelemetryDependencies _effects;
    private readonly object _lock = new();
    /// <summary>
    /// Session ids currently being pushed. An id already in the set is skipped, so the same item is
    /// not sent twice at once.
    /// </summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Both drain flags are read and written only under _drainLock.
    /// </summary>
    private bool _draining;
    private bool _drainAgain;
    private readonly object _drainLock = new();
    private Task _drainDone = Task.CompletedTask;

    internal ACTTelemetryService(ACTTelemetryDependencies effects) =>
        _effects = effects ?? new ACTTelemetryDependencies();

    /// <summary>Queues the run's telemetry for its owner and starts a flush; skipped unless the
    /// owner is still the signed-in account.</summary>
    internal Task QueueAsync(ACTRunResult result, string sessionId, ACTRunSession run) =>
        QueueAsync(result, sessionId, run.OwnerUid, run.Owner);

    internal async Task QueueAsync(ACTRunResult result, string sessionId, string? ownerUid,
        AccountSessionTracker.Snapshot owner)
    {
        // Nothing is queued when the run has no events, has no owner uid, or its owner is no
        // longer the current session. It is also skipped when the sync rules refuse the owner for
        // the signed-in account.
        if (result.Events.Count == 0 || ownerUid is null || !_effects.IsCurrent(owner) ||
            !ACTSyncRules.MayQueueTelemetry(
                ownerUid, _effects.CaptureSession().Uid, _effects.IsAnonymous()))
            return;
        var upload = new ACTTelemetryUpload(
            result, ownerUid, sessionId, _effects.AppVersion(), DateTime.UtcNow);
        try
        {
            var store = _effects.Store();
            // If the local write job reports false, the item was not stored, so no flush starts.
            if (!await _effects.RunLocalWrite(() => store.EnqueueTelemetryAsync(upload))) return;
        }
        catch (Exception) { return; }

        await FlushPendingAsync();
    }

    public Task FlushPendingAsync()
    {
        TaskCompletionSource done;
        lock (_drainLock)
        {
            // A drain is already running, so this call asks for another pass and shares the
            // running drain's task. That task completes only after the whole loop ends, including
            // the extra pass.
            if (_draining)
            {
                _drainAgain = true;
                return _drainDone;
            }
            _draining = true;
            done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _drainDone = done.Task;
        }
        // Deliberately not awaited. DrainAsync completes done in its finally block, whether the
        // loop ends normally or throws.
        _ = DrainAsync(done);
        return done.Task;
    }

    private async Task DrainAsync(TaskCompletionSource done)
    {
        try
        {
            var again = true;
            while (again)
            {
                await DrainOnceAsync();
                lock (_drainLock)
                {
                    // _draining stays true while another pass is due. Example: a flush during pass
                    // 1 sets _drainAgain, so pass 2 runs. After pass 2, with no new request,
                    // _draining becomes false.
                    again = _drainAgain;
                    _drainAgain = false;
                    _draining = again;
                }
            }
        }
        catch (Exception)
        {
            // Reset so the next flush starts fresh instead of staying marked as draining.
            lock (_drainLock)
            {
                _draining = false;
                _drainAgain = false;
            }
        }
        finally { done.TrySetResult(); }
    }

    private async Task DrainOnceAsync()
    {
        // With the gate off, the pass does nothing and queued items stay stored.
        if (!_effects.GateOn()) return;
        try
        {
            var session = _effects.CaptureSession();
            // The session is captured once per pass. The pass may continue only while that session
            // is still current, ACT sync is not paused and no run is active.
            bool IsStillRunnableFullForSession() =>
                _effects.IsCurrent(session) && !_effects.IsACTPaused() && !_effects.IsRunActive();

            if (_effects.IsAnonymous() || string.IsNullOrWhiteSpace(session.Uid) ||
                !IsStillRunnableFullForSession()) return;
            var store = _effects.Store();
            List<ACTTelemetryUpload>? trusted = null;
            if (!await _effects.RunLocalWrite(
                async () => trusted = await store.LoadTrustedTelemetryAsync())) return;
            foreach (var item in ACTTelemetryQueue.Uploadable(trusted!, session.Uid))
            {
                lock (_lock)
                {
                    // Another push of this session id is in progress, so this item is skipped.
                    if (!_inFlight.Add(item.SessionId)) continue;
                }
                try
                {
                    var chunks = ACTTelemetry.Chunks(
                        item, ACTDataRules.TelemetryCreatedAt(item.CreatedAt));
                    // With nothing to send, the item is dropped instead of being retried forever.
                    if (chunks.Count == 0)
                    {
                        await _effects.RunLocalWrite(() => store.RemoveTelemetryAsync(item.SessionId));
                        continue;
                    }
                    // Checked again before each push. If the conditions changed, the pass ends and
                    // this item stays queued. The same check goes to Push as its send admission.
                    if (!IsStillRunnableFullForSession()) return;
                    var response = await _effects.Push(
                        item.SessionId, chunks, item.Uid, IsStillRunnableFullForSession);
                    if (ACTDataRules.TelemetryConfirmed(
                        new ACTGatewayReply(response.IsSuccess, response.StatusCode, response.Payload),
                        chunks.Count))
                    {
                        await _effects.RunLocalWrite(() => store.RemoveTelemetryAsync(item.SessionId));
                        continue;
                    }
                    // A 400 reply removes the item, so it is not sent again.
                    if (response.StatusCode == 400)
                    {
                        await _effects.RunLocalWrite(() => store.RemoveTelemetryAsync(item.SessionId));
                        continue;
                    }
                    return; // Any other reply: stop the drain and keep the item queued for a retry.
                }
                finally
                {
                    // Runs on continue and return alike, so the id is always released.
                    lock (_lock) { _inFlight.Remove(item.SessionId); }
                }
            }
        }
        catch (Exception) { }
    }
}

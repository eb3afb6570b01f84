namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

using System.Threading.Tasks;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>One ACT run: holds its controller and owner, saves the result once, and keeps the
/// profile block until the run ends.</summary>
public sealed class ACTRunSession
{
    private readonly object _lock = new();
    /// <summary>
    /// Continuations run asynchronously so a caller awaiting WhenStoredOnDevice never resumes
    /// inside MarkStoredOnDevice or the save that called it.
    /// </summary>
    private readonly TaskCompletionSource _stored =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Task<ACTSessionRecord?>? _save;
    private int _storedOnDevice;
    private int _ended;

    /// <summary>True once the result is committed locally, whatever happens to the telemetry queue.</summary>
    public bool StoredOnDevice => _storedOnDevice == 1;

    public Task WhenStoredOnDevice => _stored.Task;

    internal void MarkStoredOnDevice()
    {
        // Interlocked makes the flag visible to readers on other threads; TrySetResult lets a
        // repeat call pass without throwing.
        Interlocked.Exchange(ref _storedOnDevice, 1);
        _stored.TrySetResult();
    }

    public ACTRunSession(ACTRunConfig config)
        : this(config, AuthService.Instance.Sessions.Capture()) { }

    internal ACTRunSession(ACTRunConfig config, AccountSessionTracker.Snapshot owner)
    {
        Controller = new ACTRunController(config);
        var auth = AuthService.Instance;
        Owner = owner;
        // OwnerUid stays null when the captured owner is no longer the signed-in account, and a
        // null OwnerUid later blocks telemetry queueing.
        OwnerUid = auth.Sessions.IsCurrent(owner)
            ? ACTDataRules.RunOwnerUid(owner.Uid, auth.IsAnonymous)
            : null;
        // The profile block starts with the run and lasts until End, so every constructed session
        // must reach End to release it.
        ACTSaving.BeginProfileBlock(this);
    }

    public ACTRunController Controller { get; }
    public ACTRunConfig Config => Controller.Config;
    public string? OwnerUid { get; }
    internal AccountSessionTracker.Snapshot Owner { get; }

    public bool IsOwnerCurrent =>
        AuthService.Instance.Sessions.IsCurrent(Owner);

    /// <summary>Idempotent: the first caller runs the save; later callers await the same task.</summary>
    public Task<ACTSessionRecord?> SaveOnceAsync(ACTRunResult result)
    {
        // A null result is not cached, so a later call with a real result can still start the
        // save.
        if (result is null) return Task.FromResult<ACTSessionRecord?>(null);
        lock (_lock)
        {
            // Under the lock only the first caller creates the save task; every later caller gets
            // that same task, even when its result differs.
            _save ??= ACTSaving.SaveAsync(result, this);
            return _save;
        }
    }

    public void End()
    {
        // Only the first End releases the profile block; SaveAsync and the owner may both call
        // End.
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        ACTSaving.EndProfileBlock(this);
    }
}

public static class ACTSaving
{
    public static void BeginProfileLease(object lease) => BeginProfileBlock(lease);

    public static void EndProfileLease(object lease) => EndProfileBlock(lease);

    internal static void BeginProfileBlock(object run) => ACTProfileStore.Shared.BeginRun(run);

    internal static void EndProfileBlock(object run) => ACTProfileStore.Shared.EndRun(run);

    internal static async Task<ACTSessionRecord?> SaveAsync(
        ACTRunResult result, ACTRunSession run)
    {
        var record = new ACTSessionRecord(
            result, DateTime.UtcNow, UserDocumentService.Instance.GetOrCreateInstallDeviceId());

        // When the owner signed out before the save, nothing is stored or queued, but the caller
        // still gets the built record.
        if (!AuthService.Instance.Sessions.IsCurrent(run.Owner))
        {
            run.End();
            return record;
        }

        bool inserted;
        try
        {
            // The insert re-checks the owner inside the local job, because the account can change
            // while the job waits to run.
            inserted = false;
            var localWrite = await ProgressSyncManager.Instance.RunACTLocalSaveAsync(async () =>
            {
                inserted = AuthService.Instance.Sessions.IsCurrent(run.Owner) &&
                    await new ACTDataService().InsertLocalSessionAsync(record);
            });
            // Both must hold: the job ran and the row was actually inserted, so a skipped or
            // refused insert never marks the run stored.
            if (localWrite && inserted)
            {
                run.MarkStoredOnDevice();
                ProgressSyncManager.Instance.RecordSimulatorSavedAsync("act", record.Id);
                App.NotifyUserProgressDataChanged();
            }
        }
        catch (Exception) { }
        finally { run.End(); }

        // Telemetry runs after the local save and its failure never changes the returned record.
        try { await ACTTelemetryService.Instance.QueueAsync(result, record.Id, run); }
        catch (Exception) { }
        return record;
    }

    /// <summary>Every saved ACT session: an empty list when the local job fails or the store
    /// is unreadable.</summary>
    public static async Task<List<ACTSessionRecord>> LoadSessionsAsync()
    {
        List<ACTSessionRecord>? sessions = null;
        await ProgressSyncManager.Instance.RunACTLocalSaveAsync(
            async () => sessions = await new ACTDataService().LoadSessionsAsync());
        // An empty list covers both a job that did not run and a store that returned null.
        return sessions ?? [];
    }

    /// <summary>The highest level of the last practice run; null when unknown or unreadable.</summary>
    public static async Task<int?> LastPracticeHighestLevelAsync(bool testChannel = false)
    {
        int? level = null;
        await ProgressSyncManager.Instance.RunACTLocalSaveAsync(
            async () => level = await new ACTDataService().LastPracticeHighestLevelAsync(testChannel));
        return level;
    }

    /// <summary>Called as the ACT menu opens — refreshes the effective profile from the server and
    /// queues a telemetry flush, both best effort and independent of an ACT run.</summary>
    public static void MenuOpened()
    {
        var uid = AuthService.Instance.Sessions.Capture().Uid;
        var testChannel = IsTestChannel;
        // A refresh counts as signed in only when the uid has non-whitespace text.
        SelectedStore(testChannel).RefreshIfNeededAsync(
            !string.IsNullOrWhiteSpace(uid), () => FetchProfileAsync(uid, testChannel));
        ACTTelemetryService.Instance.FlushPendingAsync();
    }

    /// <summary>The effective profile for the signed-in account, or for this install when no
    /// account is signed in; marked as a test profile on the test channel.</summary>
    public static ACTEffectiveProfile ProfileSnapshot()
    {
        var uid = AuthService.Instance.Sessions.Capture().Uid;
        var testChannel = IsTestChannel;
        var profile = SelectedStore(testChannel).Snapshot(
            string.IsNullOrWhiteSpace(uid) ? UserDocumentService.Instance.GetOrCreateInstallDeviceId() : uid);
        return testChannel ? profile with { Source = ACTProfileSource.Test } : profile;
    }

    public static bool IsTestChannel => false;

    private static ACTProfileStore SelectedStore(bool testChannel) =>
        ACTProfileStore.Shared;

    private static async Task<ACTGatewayReply> FetchProfileAsync(string? uid, bool testChannel)
    {
        var response = await WindowsFunctionsGatewayService.Instance
            .GetAdaptiveProfileAsync(default, uid, testChannel);
        return new ACTGatewayReply(response.IsSuccess, response.StatusCode, response.Payload);
    }
}

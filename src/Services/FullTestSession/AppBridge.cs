/*
 * Connects the app's record store, account session tracker, auth service and settings storage to
 * the interfaces that full-test-session code consumes. The record store adapter passes each call
 * straight through. The session gate turns tracker snapshots into session snapshots and hands out
 * an admission lease only while a snapshot is still current. The auth wrapper asks for such a
 * lease before each token fetch. The config store keeps one serialized view per owner in local
 * settings, with a JSON file used when settings fail. The reader seam forwards to whichever reader
 * was attached last and does nothing before that.
 */
using QuadeLia.Models;
using System.Text.Json;

namespace QuadeLia.Services.FullTestSession;

internal sealed class FullTestSessionRecordStoreAdapter : IFullTestSessionRunStore
{
    private readonly FullRunRecordStore _store;

    public FullTestSessionRecordStoreAdapter(FullRunRecordStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public string Path => _store.Path;

    public Task<FullRunRecord?> LoadAsync(string ownerUid, string runId)
        => _store.LoadAsync(ownerUid, runId);

    public Task<IReadOnlyList<FullRunRecord>> LoadOwnerAsync(string ownerUid, bool requireCompleteMembership)
        => _store.LoadOwnerAsync(ownerUid, requireCompleteMembership);

    /// <summary>
    /// The generation and the mutate delegate go to the store unchanged, so the meaning of the
    /// generation check and of mutate's bool return is decided by FullRunRecordStore alone.
    /// </summary>
    public Task<FullRunRecord?> UpdateAsync(
        string ownerUid,
        string runId,
        long? generation,
        Func<FullRunRecord, bool> mutate)
        => _store.UpdateAsync(ownerUid, runId, generation, mutate);

    public bool HasQuarantinedFileForOwner(string ownerUid)
        => _store.HasQuarantinedFileForOwner(ownerUid);
}

internal sealed class FullTestSessionAppSessionGate : IFullTestSessionSessionGate
{
    private readonly AccountSessionTracker _sessions;

    public FullTestSessionAppSessionGate(AccountSessionTracker sessions)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    /// <summary>
    /// A blank or whitespace Uid means no signed-in owner: the snapshot is defaulted and false is
    /// returned, so callers must check the bool before using the snapshot.
    /// </summary>
    public bool TryCaptureOwner(out FullTestSessionSessionSnapshot snapshot)
    {
        var snap = _sessions.Capture();
        if (string.IsNullOrWhiteSpace(snap.Uid))
        {
            snapshot = default;
            return false;
        }
        snapshot = new FullTestSessionSessionSnapshot(snap.Uid, snap.Generation);
        return true;
    }

    public bool IsCurrent(FullTestSessionSessionSnapshot snapshot)
        => _sessions.IsCurrent(new AccountSessionTracker.Snapshot(snapshot.Uid, snapshot.Generation));

    /// <summary>
    /// Currency is checked once, at the moment of the call. The lease does nothing when disposed,
    /// so a non-null result only tells the caller that the identity matched at that moment; null
    /// means the session has moved on.
    /// </summary>
    public IDisposable? BeginOwnerAdmission(FullTestSessionSessionSnapshot snapshot)
        => IsCurrent(snapshot) ? new Admission() : null;

    public bool TokenMatchesAccount(string token, string expectedUid)
        => AccountSessionTracker.TokenMatchesAccount(token, expectedUid);

    private sealed class Admission : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

internal sealed class FullTestSessionAppAuth : IFullTestSessionRuntimeAuth
{
    private readonly AuthService _auth;

    /// <summary>
    /// The tracker is wrapped in a gate built here, so Sessions always reads the same tracker that
    /// was passed in.
    /// </summary>
    public FullTestSessionAppAuth(AuthService auth, AccountSessionTracker sessions)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        Sessions = new FullTestSessionAppSessionGate(
            sessions ?? throw new ArgumentNullException(nameof(sessions)));
    }

    public bool IsAnonymous => _auth.IsAnonymous;

    public bool IsProgressDeletionFenced => _auth.IsProgressDeletionFenced;

    public IFullTestSessionSessionGate Sessions { get; }

    /// <summary>
    /// Subscriptions are forwarded directly to AuthService, so the handler is held by _auth and
    /// must be removed through this event with the same delegate.
    /// </summary>
    public event Action? AuthStateChanged
    {
        add => _auth.AuthStateChanged += value;
        remove => _auth.AuthStateChanged -= value;
    }

    /// <summary>
    /// When sendAdmission is supplied, it is invoked first, and a null lease returns an empty
    /// string without calling AuthService. Passing null for sendAdmission skips that check. The
    /// lease is disposed after the fetch even if the fetch throws, and the token is never
    /// force-refreshed here.
    /// </summary>
    public async Task<string> GetValidIdTokenAsync(Func<IDisposable?>? sendAdmission)
    {
        var lease = sendAdmission?.Invoke();
        if (sendAdmission is not null && lease is null)
            return string.Empty; // identity changed before obtaining a send lease
        try
        {
            return await _auth.GetValidIdTokenAsync(false);
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Uses the same admission rule as GetValidIdTokenAsync and returns false when no lease is
    /// granted. Otherwise it returns true only if AuthService yields a non-blank token.
    /// </summary>
    public async Task<bool> RefreshTokenAsync(bool forceRefresh, Func<IDisposable?>? sendAdmission)
    {
        var lease = sendAdmission?.Invoke();
        if (sendAdmission is not null && lease is null)
            return false;
        try
        {
            var token = await _auth.GetValidIdTokenAsync(forceRefresh);
            return !string.IsNullOrWhiteSpace(token);
        }
        finally
        {
            lease?.Dispose();
        }
    }
}

/// <summary>
/// Each owner's view is stored under its own key, "fullTestSessionConfig_" followed by the owner's
/// uid.
/// </summary>
internal sealed class FullTestSessionAppConfigStore : IFullTestSessionConfigViewStore
{
    private const string KeyPrefix = "fullTestSessionConfig_";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// A missing or blank entry, unparsable JSON, or a JSON null all yield Cold, so callers never
    /// see an exception from this method.
    /// </summary>
    public FullTestSessionConfigView EffectiveConfig(FullTestSessionOwnerToken token)
    {
        var raw = Read(KeyFor(token));
        if (string.IsNullOrWhiteSpace(raw))
            return FullTestSessionConfigView.Cold;
        try
        {
            return JsonSerializer.Deserialize<FullTestSessionConfigView>(raw, Json)
                   ?? FullTestSessionConfigView.Cold;
        }
        catch (Exception)
        {
            return FullTestSessionConfigView.Cold;
        }
    }

    /// <summary>
    /// A null reply or null token is reported as not committed. Otherwise the view is written and
    /// Committed is true, even though Write discards any storage failure without reporting it. Null
    /// PausedReason and ServerTime are stored as empty strings.
    /// </summary>
    public FullTestSessionConfigCommitResult ApplyReply(
        FullTestSessionReply reply,
        FullTestSessionOwnerToken token)
    {
        if (reply is null || token is null)
            return new FullTestSessionConfigCommitResult { Committed = false };
        var view = new FullTestSessionConfigView
        {
            HasCachedReply = true,
            Paused = reply.Paused,
            EntryHidden = reply.EntryHidden,
            PausedReason = reply.PausedReason ?? string.Empty,
            ObservedAtUtc = reply.ServerTime ?? string.Empty
        };
        Write(KeyFor(token), JsonSerializer.Serialize(view, Json));
        return new FullTestSessionConfigCommitResult { Committed = true };
    }

    /// <summary>
    /// A null token or null uid leaves only the prefix, so all such calls share a single entry.
    /// </summary>
    private static string KeyFor(FullTestSessionOwnerToken token)
        => KeyPrefix + (token?.OwnerUid ?? string.Empty);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvveRa",
        "fullsync-config.json");

    /// <summary>
    /// Local settings are tried first. If they throw, or hold no string value for the key, the JSON
    /// file is read instead, and a failure there returns null.
    /// </summary>
    private static string? Read(string key)
    {
        try
        {
            if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value)
                && value is string text)
            {
                return text;
            }
        }
        catch (Exception)
        {
        }
        try
        {
            var all = ReadAll();
            return all.TryGetValue(key, out var textValue) ? textValue : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A successful settings write returns at once and leaves the file untouched. Only when
    /// settings throw is the whole file read, updated at this key and rewritten. Errors on that
    /// path are also dropped silently.
    /// </summary>
    private static void Write(string key, string value)
    {
        try
        {
            Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] = value;
            return;
        }
        catch (Exception)
        {
        }
        try
        {
            var all = ReadAll();
            all[key] = value;
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all, Json));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A missing file gives an empty map. The result is rebuilt with ordinal key comparison so that
    /// lookups match how keys are built. A corrupt file throws here, and both callers catch that.
    /// </summary>
    private static Dictionary<string, string> ReadAll()
    {
        var path = FilePath;
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        var all = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        return all is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(all, StringComparer.Ordinal);
    }
}

/// <summary>
/// Until Attach is called with a reader, ApplyReply does nothing and RequestListAsync returns an
/// already completed task.
/// </summary>
internal sealed class FullTestSessionReaderSeam :
    IFullTestSessionReaderSeam,
    IFullTestSessionReaderSeamHost
{
    private FullTestSessionReaderService? _reader;

    public bool IsAttached => _reader is not null;

    /// <summary>
    /// A null argument is ignored and leaves any earlier reader in place. Attaching also sets the
    /// static FullTestSessionReaderService.Current, so the most recent reader becomes the
    /// process-wide one.
    /// </summary>
    public void Attach(FullTestSessionReaderService reader)
    {
        if (reader is null)
            return;
        _reader = reader;
        FullTestSessionReaderService.Current = reader;
    }

    public void ApplyReply(FullTestSessionReply reply, FullTestSessionOwnerToken token)
        => _reader?.ApplyReply(reply, token);

    public Task RequestListAsync(FullTestSessionOwnerToken token)
        => _reader?.RequestListAsync(token) ?? Task.CompletedTask;
}

using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession;

/// <summary>Admits background Full Test Session work for one captured owner.</summary>
public interface IFullTestSessionOwnerAuthority
{
    bool TryCapture(out FullTestSessionOwnerToken? token);

    bool IsCurrent(FullTestSessionOwnerToken? token);

    /// <summary>A lease held while admitted work starts; null when the token is no longer current.</summary>
    IDisposable? BeginAdmission(FullTestSessionOwnerToken token);
}

/// <summary>The host's signed-in account, seen as uid and generation.</summary>
public interface IFullTestSessionSessionGate
{
    bool TryCaptureOwner(out FullTestSessionSessionSnapshot snapshot);

    bool IsCurrent(FullTestSessionSessionSnapshot snapshot);

    IDisposable? BeginOwnerAdmission(FullTestSessionSessionSnapshot snapshot);

    bool TokenMatchesAccount(string token, string expectedUid);
}

/// <summary>The host's auth as session sync sees it.</summary>
public interface IFullTestSessionRuntimeAuth
{
    bool IsAnonymous { get; }

    bool IsProgressDeletionFenced { get; }

    IFullTestSessionSessionGate Sessions { get; }

    event Action? AuthStateChanged;

    Task<string> GetValidIdTokenAsync(Func<IDisposable?>? sendAdmission);

    Task<bool> RefreshTokenAsync(bool forceRefresh, Func<IDisposable?>? sendAdmission);
}

/// <summary>The durable run store the outbox reads and updates.</summary>
public interface IFullTestSessionRunStore
{
    string Path { get; }

    Task<FullRunRecord?> LoadAsync(string ownerUid, string runId);

    Task<IReadOnlyList<FullRunRecord>> LoadOwnerAsync(string ownerUid, bool requireCompleteMembership);

    Task<FullRunRecord?> UpdateAsync(string ownerUid, string runId, long? generation, Func<FullRunRecord, bool> mutate);

    bool HasQuarantinedFileForOwner(string ownerUid);
}

/// <summary>The cached pause/hide view of the last server reply, per owner.</summary>
public interface IFullTestSessionConfigViewStore
{
    FullTestSessionConfigView EffectiveConfig(FullTestSessionOwnerToken token);

    FullTestSessionConfigCommitResult ApplyReply(FullTestSessionReply reply, FullTestSessionOwnerToken token);
}

/// <summary>Sends one request to the session endpoint for a captured owner.</summary>
public interface IFullTestSessionTransport
{
    Task<FullTestSessionSendResult> SendAsync(
        FullTestSessionRequest request,
        FullTestSessionOwnerToken owner,
        int retryAttempt = 0,
        CancellationToken cancellationToken = default);
}

/// <summary>Supplies and refreshes the ID token of a captured owner.</summary>
public interface IFullTestSessionTokenSource
{
    Task<FullTestSessionAccessToken> GetAsync(FullTestSessionOwnerToken owner, CancellationToken cancellationToken);

    Task<bool> RefreshAsync(FullTestSessionOwnerToken owner, CancellationToken cancellationToken);
}

/// <summary>Fetches one page of the list operation.</summary>
public interface IFullTestSessionListPageSource
{
    Task<FullTestSessionListPage> FetchAsync(
        FullTestSessionPreparedOp listOp,
        FullTestSessionOwnerToken owner,
        CancellationToken cancellationToken);
}

/// <summary>File access of the session mirror.</summary>
public interface IFullTestSessionMirrorFileStore
{
    string? ReadAllText(string path);

    void WriteAtomic(string path, string contents);

    void DeleteDirectory(string directory);
}

/// <summary>Where accepted replies and list requests go once a reader is attached.</summary>
public interface IFullTestSessionReaderSeam
{
    void ApplyReply(FullTestSessionReply reply, FullTestSessionOwnerToken token);

    Task RequestListAsync(FullTestSessionOwnerToken token);
}

/// <summary>A reader seam that the runtime attaches its reader to.</summary>
public interface IFullTestSessionReaderSeamHost
{
    bool IsAttached { get; }

    void Attach(FullTestSessionReaderService reader);
}

/// <summary>One bounded drain pass over the owner's outbox.</summary>
public interface IFullTestSessionDrainPass
{
    Task<FullTestSessionDrainResult> RunAsync(CancellationToken cancellationToken);
}

/// <summary>The server config (pause, hide) the runtime reads and refreshes.</summary>
public interface IFullTestSessionRuntimeConfigGate
{
    FullTestSessionConfigView Read(FullTestSessionOwnerToken token);

    Task<FullTestSessionConfigGateResult> EnsureAsync(
        FullTestSessionOwnerToken token,
        FullTestSessionClientInfo clientInfo,
        CancellationToken cancellationToken,
        bool forceRefresh);

    void Invalidate();
}

/// <summary>What one drain pass did.</summary>
public sealed class FullTestSessionDrainResult
{
    public bool OwnerChanged { get; init; }
    public bool Paused { get; init; }
    /// <summary>Some run still holds ops the server has not settled.</summary>
    public bool Unresolved { get; init; }
    /// <summary>When set, the scheduler runs another pass after this delay.</summary>
    public TimeSpan? RetryAfter { get; init; }
    public int Delivered { get; init; }
}

/*
 * Keeps a per-owner mirror of session documents, same-revision conflicts and the last observed
 * config. It is stored as one JSON file in a directory named by the SHA-256 of the owner uid and
 * cached in memory. Every public read and write holds one lock. Writes go through Commit: check
 * the owner is current and not wiped, take an admission lease, clone the cached state, let the
 * caller mutate the clone, write the file atomically, and only then replace the cache.
 * MergeSessions decides each document's fate by revision and body, one disposition per input in
 * order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Services.FullTestSession;

public sealed class FullTestSessionMirrorStore : IFullTestSessionConfigViewStore
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Compact output with nothing skipped. The same options serve file writes, reads and the clone
    /// round trip, so all three agree on the shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private readonly string _rootDirectory;
    private readonly IFullTestSessionOwnerAuthority _authority;
    private readonly IFullTestSessionMirrorFileStore _files;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// In-memory cache of each owner's committed state, keyed by exact owner uid.
    /// </summary>
    private readonly Dictionary<string, FullTestSessionMirrorState> _states =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Per-owner (epoch, generation) recorded by Wipe. It is held only in memory.
    /// </summary>
    private readonly Dictionary<string, (long Epoch, long Generation)> _wipeBarriers =
        new(StringComparer.Ordinal);

    public FullTestSessionMirrorStore(
        string rootDirectory,
        IFullTestSessionOwnerAuthority authority,
        IFullTestSessionMirrorFileStore? files = null,
        Func<DateTime>? clock = null)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            throw new ArgumentException("A mirror root is required.", nameof(rootDirectory));
        }
        _rootDirectory = rootDirectory;
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _files = files ?? new AtomicFullTestSessionMirrorFileStore();
        // The clock is used only to stamp observedAtUtc values.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Reads need an owner uid but do not check that the owner is current. Sessions and conflicts
    /// are returned sorted by run id, using ordinal comparison.
    /// </summary>
    public FullTestSessionMirrorView Load(FullTestSessionOwnerToken token)
    {
        if (token == null || string.IsNullOrWhiteSpace(token.OwnerUid))
        {
            throw new FullTestSessionMirrorException("owner_missing");
        }
        lock (_gate)
        {
            var state = LoadState(token.OwnerUid);
            return new FullTestSessionMirrorView
            {
                OwnerUid = state.OwnerUid,
                CompletedListWatermark = state.CompletedListWatermark,
                Config = ToConfigView(state.Config),
                Sessions = state.Sessions.Values
                    .OrderBy(static session => session.RunId, StringComparer.Ordinal)
                    .ToList(),
                Conflicts = state.Conflicts.Values
                    .OrderBy(static conflict => conflict.RunId, StringComparer.Ordinal)
                    .ToList()
            };
        }
    }

    public FullTestSessionMirrorCommitResult ApplyReply(
        FullTestSessionReply reply,
        FullTestSessionOwnerToken token)
    {
        if (reply == null)
        {
            throw new ArgumentNullException(nameof(reply));
        }
        var docs = reply.SessionsById();
        // Not a complete scan, so an identical body never clears a conflict here. The config is
        // always replaced from the reply.
        return Commit(token, next =>
        {
            var outcomes = MergeSessions(next, docs);
            next.Config = new StoredConfig
            {
                HasCachedReply = true,
                Paused = reply.Paused,
                EntryHidden = reply.EntryHidden,
                PausedReason = reply.PausedReason ?? string.Empty,
                ObservedAtUtc = FormatNow()
            };
            return BuildResult(outcomes, next);
        });
    }

    FullTestSessionConfigCommitResult IFullTestSessionConfigViewStore.ApplyReply(
        FullTestSessionReply reply,
        FullTestSessionOwnerToken token)
    {
        // Callers of the config interface see only whether the commit happened.
        var result = ApplyReply(reply, token);
        return new FullTestSessionConfigCommitResult { Committed = result.Committed };
    }

    public FullTestSessionMirrorCommitResult ApplySessions(
        IEnumerable<FullTestSessionSessionDoc> documents,
        FullTestSessionOwnerToken token)
    {
        // A null input becomes an empty list. The file is still rewritten and the config is left
        // as it was.
        var docs = (documents ?? Enumerable.Empty<FullTestSessionSessionDoc>()).ToList();
        return Commit(token, next => BuildResult(MergeSessions(next, docs), next));
    }

    public FullTestSessionMirrorCommitResult ApplyListScan(
        IEnumerable<FullTestSessionSessionDoc> documents,
        string? newestUpdatedAt,
        FullTestSessionOwnerToken token,
        bool? paused = null,
        bool? entryHidden = null,
        string? pausedReason = null)
    {
        var docs = (documents ?? Enumerable.Empty<FullTestSessionSessionDoc>()).ToList();
        return Commit(token, next =>
        {
            // Only a complete list scan can clear a conflict whose body has come back identical.
            var outcomes = MergeSessions(next, docs, completeScan: true);
            // The config is replaced only when the scan saw both flags. Otherwise the earlier
            // config stays.
            if (paused.HasValue && entryHidden.HasValue)
            {
                next.Config = new StoredConfig
                {
                    HasCachedReply = true,
                    Paused = paused.Value,
                    EntryHidden = entryHidden.Value,
                    PausedReason = pausedReason ?? string.Empty,
                    ObservedAtUtc = FormatNow()
                };
            }
            if (!string.IsNullOrEmpty(newestUpdatedAt))
            {
                if (!FullTestSessionProtocol.IsProtocolTimestamp(newestUpdatedAt))
                {
                    // Throwing inside the mutation aborts the commit before anything is written.
                    throw new FullTestSessionMirrorException("watermark_not_a_server_timestamp");
                }
                // The watermark only moves forward by ordinal comparison. Stored "T5" with newest
                // "T3" keeps "T5".
                if (string.IsNullOrEmpty(next.CompletedListWatermark) ||
                    string.CompareOrdinal(newestUpdatedAt, next.CompletedListWatermark) > 0)
                {
                    next.CompletedListWatermark = newestUpdatedAt;
                }
            }
            return BuildResult(outcomes, next);
        });
    }

    public void Wipe(FullTestSessionOwnerToken token)
    {
        lock (_gate)
        {
            EnsureMutable(token);
            using (BeginAdmission(token))
            {
                // Later tokens for this owner are refused when both epoch and generation are at or
                // below the barrier. With barrier (2,5), token (2,5) is refused, while (3,5) and
                // (2,6) pass.
                var directory = DirectoryFor(token.OwnerUid);
                _files.DeleteDirectory(directory);
                _states.Remove(token.OwnerUid);
                _wipeBarriers[token.OwnerUid] = (token.Epoch, token.Generation);
            }
        }
    }

    public FullTestSessionConfigView EffectiveConfig(FullTestSessionOwnerToken token)
    {
        if (token == null)
        {
            // A null token gets the cold view instead of an error.
            return FullTestSessionConfigView.Cold;
        }
        lock (_gate)
        {
            return ToConfigView(LoadState(token.OwnerUid).Config);
        }
    }

    private FullTestSessionMirrorCommitResult Commit(
        FullTestSessionOwnerToken token,
        Func<FullTestSessionMirrorState, FullTestSessionMirrorCommitResult> mutate)
    {
        lock (_gate)
        {
            // Order matters: the owner checks and the lease come first, and the cache is replaced
            // only after the file write succeeds. If the mutation or the write throws, the cached
            // state is untouched because only the clone was changed, and the lease is released by
            // using.
            EnsureMutable(token);
            using (BeginAdmission(token))
            {
                var stored = LoadState(token.OwnerUid);
                var next = Clone(stored);
                var result = mutate(next);
                // Schema and owner are stamped after the mutation so a caller cannot change them.
                next.SchemaVersion = SchemaVersion;
                next.OwnerUid = token.OwnerUid;
                _files.WriteAtomic(PathFor(token.OwnerUid), JsonSerializer.Serialize(next, JsonOptions));
                _states[token.OwnerUid] = next;
                return result;
            }
        }
    }

    private static FullTestSessionMirrorCommitResult BuildResult(
        IReadOnlyList<FullTestSessionMergeDisposition> outcomes,
        FullTestSessionMirrorState state)
    {
        return new FullTestSessionMirrorCommitResult
        {
            Committed = true,
            Added = outcomes.Count(o => o == FullTestSessionMergeDisposition.Added),
            Updated = outcomes.Count(o => o == FullTestSessionMergeDisposition.Updated),
            Identical = outcomes.Count(o => o == FullTestSessionMergeDisposition.Identical),
            IgnoredLower = outcomes.Count(o => o == FullTestSessionMergeDisposition.IgnoredLower),
            Conflicts = outcomes.Count(o => o == FullTestSessionMergeDisposition.DivergentEqualRevision),
            ForeignWriterSkipped = outcomes.Count(
                o => o == FullTestSessionMergeDisposition.ForeignWriterSkipped),
            NeedsRescan = state.Conflicts.Count > 0,
            Dispositions = outcomes
        };
    }

    private List<FullTestSessionMergeDisposition> MergeSessions(
        FullTestSessionMirrorState state,
        IReadOnlyList<FullTestSessionSessionDoc> documents,
        bool completeScan = false)
    {
        var outcomes = new List<FullTestSessionMergeDisposition>(documents.Count);
        foreach (var document in documents)
        {
            // Documents from an unsupported writer are counted but never stored.
            if (!document.WriterSupported)
            {
                outcomes.Add(FullTestSessionMergeDisposition.ForeignWriterSkipped);
                continue;
            }
            var incoming = FullTestSessionMirrorSession.FromDoc(document);
            if (string.IsNullOrEmpty(incoming.RunId))
            {
                // One bad document throws and aborts the whole commit.
                throw new FullTestSessionMirrorException("session_id_missing");
            }
            if (!state.Sessions.TryGetValue(incoming.RunId, out var stored))
            {
                state.Sessions[incoming.RunId] = incoming;
                outcomes.Add(FullTestSessionMergeDisposition.Added);
            }
            else if (incoming.Revision < stored.Revision)
            {
                // An older revision leaves both the stored copy and any conflict as they are.
                outcomes.Add(FullTestSessionMergeDisposition.IgnoredLower);
            }
            else if (incoming.Revision == stored.Revision)
            {
                if (string.Equals(incoming.SessionJson, stored.SessionJson, StringComparison.Ordinal))
                {
                    // The conflict is dropped only in a complete scan, and only if it is at or
                    // below this revision.
                    if (completeScan &&
                        state.Conflicts.TryGetValue(incoming.RunId, out var resolvedConflict) &&
                        incoming.Revision >= resolvedConflict.Revision)
                    {
                        state.Conflicts.Remove(incoming.RunId);
                    }
                    outcomes.Add(FullTestSessionMergeDisposition.Identical);
                }
                else
                {
                    // The stored body is kept. A conflict is recorded unless one already exists at
                    // this revision or higher, so the first divergent body seen at a revision
                    // stays. Example: stored rev 4 body A, incoming rev 4 body B gives a conflict
                    // {4, A, B}.
                    if (!state.Conflicts.TryGetValue(incoming.RunId, out var existing) ||
                        existing.Revision < incoming.Revision)
                    {
                        state.Conflicts[incoming.RunId] = new FullTestSessionMirrorConflict
                        {
                            RunId = incoming.RunId,
                            Revision = incoming.Revision,
                            StoredBody = stored.SessionJson,
                            IncomingBody = incoming.SessionJson,
                            StoredHash = Sha256(stored.SessionJson),
                            IncomingHash = Sha256(incoming.SessionJson),
                            ObservedAtUtc = FormatNow()
                        };
                    }
                    outcomes.Add(FullTestSessionMergeDisposition.DivergentEqualRevision);
                }
            }
            else
            {
                // A newer revision replaces the stored copy and clears any conflict at a lower
                // revision.
                state.Sessions[incoming.RunId] = incoming;
                if (state.Conflicts.TryGetValue(incoming.RunId, out var conflict) &&
                    incoming.Revision > conflict.Revision)
                {
                    state.Conflicts.Remove(incoming.RunId);
                }
                outcomes.Add(FullTestSessionMergeDisposition.Updated);
            }
        }
        return outcomes;
    }

    /// <summary>
    /// On success the lock stays held after return, and the returned object releases the lease and
    /// then the lock on Dispose. Monitor is thread-bound, so Dispose must run on the entering
    /// thread. Any failure, including a stored session that no longer matches this document's id,
    /// revision and raw body, releases both and yields null.
    /// </summary>
    internal IDisposable? BeginSessionAdmission(
        FullTestSessionSessionDoc doc,
        FullTestSessionOwnerToken token)
    {
        Monitor.Enter(_gate);
        IDisposable? lease = null;
        try
        {
            EnsureMutable(token);
            lease = BeginAdmission(token);
            var state = LoadState(token.OwnerUid);
            if (doc == null ||
                !state.Sessions.TryGetValue(doc.SessionId, out var stored) ||
                stored.Revision != doc.Revision ||
                !string.Equals(stored.SessionJson, doc.Raw.GetRawText(), StringComparison.Ordinal))
            {
                throw new FullTestSessionMirrorException("delivery_replaced");
            }
            return new SessionAdmission(_gate, lease);
        }
        catch
        {
            lease?.Dispose();
            Monitor.Exit(_gate);
            return null;
        }
    }

    /// <summary>
    /// Ties the admission lease to the held lock so one Dispose ends both.
    /// </summary>
    private sealed class SessionAdmission : IDisposable
    {
        private readonly object _gate;
        private readonly IDisposable _ownerLease;

        public SessionAdmission(object gate, IDisposable ownerLease)
        {
            _gate = gate;
            _ownerLease = ownerLease;
        }

        public void Dispose()
        {
            _ownerLease.Dispose();
            Monitor.Exit(_gate);
        }
    }

    private void EnsureMutable(FullTestSessionOwnerToken token)
    {
        if (token == null || string.IsNullOrWhiteSpace(token.OwnerUid))
        {
            throw new FullTestSessionMirrorException("owner_missing");
        }
        if (!_authority.IsCurrent(token))
        {
            throw new FullTestSessionMirrorException("owner_not_current");
        }
        // Both epoch and generation must be at or below the barrier for a token to be refused.
        if (_wipeBarriers.TryGetValue(token.OwnerUid, out var barrier) &&
            token.Epoch <= barrier.Epoch &&
            token.Generation <= barrier.Generation)
        {
            throw new FullTestSessionMirrorException("owner_wiped");
        }
    }

    private IDisposable BeginAdmission(FullTestSessionOwnerToken token)
    {
        var lease = _authority.BeginAdmission(token);
        // A refused lease means ownership moved between the currency check and the commit.
        if (lease == null)
        {
            throw new FullTestSessionMirrorException("owner_changed_before_commit");
        }
        return lease;
    }

    private FullTestSessionMirrorState LoadState(string ownerUid)
    {
        // The cache wins, so the file is read at most once per owner until Wipe drops the entry.
        if (_states.TryGetValue(ownerUid, out var cached))
        {
            return cached;
        }
        var path = PathFor(ownerUid);
        var json = _files.ReadAllText(path);
        // A missing or empty file yields an empty state. It is cached but not written.
        if (string.IsNullOrEmpty(json))
        {
            var empty = new FullTestSessionMirrorState { OwnerUid = ownerUid };
            _states[ownerUid] = empty;
            return empty;
        }
        FullTestSessionMirrorState? state;
        try
        {
            state = JsonSerializer.Deserialize<FullTestSessionMirrorState>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new FullTestSessionMirrorException("mirror_unreadable", exception);
        }
        // A file whose stored owner differs from the requested uid is refused rather than loaded.
        if (state == null || !string.Equals(state.OwnerUid, ownerUid, StringComparison.Ordinal))
        {
            throw new FullTestSessionMirrorException("mirror_owner_mismatch");
        }
        // Older or hand-edited files may lack these maps, so empty ones are filled in.
        state.Sessions ??= new Dictionary<string, FullTestSessionMirrorSession>(
            StringComparer.OrdinalIgnoreCase);
        state.Conflicts ??= new Dictionary<string, FullTestSessionMirrorConflict>(
            StringComparer.OrdinalIgnoreCase);
        _states[ownerUid] = state;
        return state;
    }

    private static FullTestSessionMirrorState Clone(FullTestSessionMirrorState state)
    {
        // A deep copy by JSON round trip, so mutating the clone cannot reach the cached state.
        return JsonSerializer.Deserialize<FullTestSessionMirrorState>(
                   JsonSerializer.Serialize(state, JsonOptions),
                   JsonOptions)!;
    }

    private static FullTestSessionConfigView ToConfigView(StoredConfig? config)
    {
        // The cold view is returned until some commit has stored a config.
        if (config == null || !config.HasCachedReply)
        {
            return FullTestSessionConfigView.Cold;
        }
        return new FullTestSessionConfigView
        {
            HasCachedReply = true,
            Paused = config.Paused,
            EntryHidden = config.EntryHidden,
            PausedReason = config.PausedReason ?? string.Empty,
            ObservedAtUtc = config.ObservedAtUtc ?? string.Empty
        };
    }

    /// <summary>
    /// The directory name is the hex hash of the uid, so the uid text itself never appears in the
    /// path.
    /// </summary>
    private string DirectoryFor(string ownerUid) => Path.Combine(_rootDirectory, Sha256(ownerUid));

    private string PathFor(string ownerUid) => Path.Combine(DirectoryFor(ownerUid), "mirror.json");

    private string FormatNow() => FullTestSessionProtocol.FormatTimestamp(_clock());

    internal static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        // Produces 64 lowercase hex characters of the UTF-8 bytes. A null value hashes as the
        // empty string.
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))
            .Select(b => b.ToString("x2")));
    }
}

public sealed class FullTestSessionProtocolException : Exception
{
    public FullTestSessionProtocolException(string message) : base(message)
    {
    }

    public FullTestSessionProtocolException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

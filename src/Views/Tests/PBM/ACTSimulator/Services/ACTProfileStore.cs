using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

/// <summary>The indexed profile pointer cache: fetch-on-actual-login,
/// at-most-once per process session, failure-silent, defaults under an
/// absence of any cache (ACTSIMULATOR-PORT.md section 4). One instance serves
/// the process; ACTProfileManager holds the shared one plus its test-channel
/// sibling. A run would make IsNewProfile nondeterministic, so no fetch
/// commits or starts while the overlay is up</summary>
public sealed class ACTProfileStore
{
    public const string CacheFileName = "act_profile_cache.json";
    public const string TestCacheFileName = "act_profile_cache_test.json";

    /// <summary>Only one process also writes the LKG (ACTSIMULATOR-ARCHITECTURE
    /// B13): the plain APPDATA cache is the Windows app's own identity,
    /// QuadeLia\ in the inherited account folder, never the
    /// package-private CAT_App\ path</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuadeLia", CacheFileName);

    public static string DefaultTestPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuadeLia", TestCacheFileName);

    /// <summary>
    /// 900 seconds: at most one successful fetch per 15 minutes.
    /// </summary>
    public const double RefreshIntervalSeconds = 900;

    private static readonly Lazy<ACTProfileStore> SharedStore = new(() =>
        new ACTProfileStore(DefaultPath, () =>
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0));

    /// <summary>The single locked-in production writer (ACTSIMULATOR-PORT.md
    /// section 4). Construction reads the file once; the launch fetch stays
    /// explicit caller-driven via RefreshIfNeededAsync with a closure over the
    /// real signed-in client</summary>
    public static ACTProfileStore Shared => SharedStore.Value;

    private readonly string _path;
    private readonly Func<double> _now;
    private readonly object _lock = new();
    private ACTProfileCache _cache = new();
    /// <summary>
    /// Set only in the constructor; once false, the store never reads or writes the cache for this
    /// process.
    /// </summary>
    private readonly bool _usable = true;
    private bool _fetchedThisSession;
    private bool _isFetching;
    private bool _isRunActive;
    private double? _lastFetch;
    private object? _activeRun;

    /// <summary>Best-effort removal of a cache file: a LiveOps reference
    /// swap must not leave the previous LKG pinned (the fetch rebuilds it
    /// on this session's next login); failures stay silent</summary>
    public static void DeleteCacheFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>True only while run/refresh/testing represent an external
    /// overlay. Display, movement, and result-build do not permit a fetch</summary>
    public bool IsRunActive
    {
        get { lock (_lock) return _isRunActive; }
        set { lock (_lock) _isRunActive = value; }
    }

    public ACTProfileStore(string path, Func<double> now)
    {
        _path = path;
        _now = now;
        if (!File.Exists(path)) return;
        ACTProfileCache? loaded = null;
        try { loaded = ACTProfileCache.FromJson(File.ReadAllText(path)); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            loaded = null;
        }
        // A present file that fails to read, parse or pass the safety check disables the store
        // instead of falling back to an empty cache that a fetch could overwrite.
        if (loaded != null && ACTSyncRules.IsSafeCache(loaded)) _cache = loaded;
        else _usable = false;
    }

    /// <summary>False when a present file failed to load; defaults are served,
    /// nothing is overwritten, and the active pointer stays absent</summary>
    public bool IsUsable => _usable;

    /// <summary>Binds the store to a run: an update committed while a test
    /// run is in progress would change OverlayState mid-run and make
    /// IsNewProfile nondeterministic, so a fetch in flight cannot commit
    /// until EndRun. The race this closes is one the original port missed:
    /// a FetchAsync suspended on the gateway helper when Begin fired passed
    /// its IsRunActive check before the run opened, then committed after the
    /// run had already captured its defaults snapshot. The run must also
    /// memoize its defaults at Begin (ACTTestTelemetryRunState.BeginRun does),
    /// because this commit guard alone leaves the fetched-ok-no-entry variant
    /// unreachable until EndRun</summary>
    public void BeginRun(object run)
    {
        lock (_lock)
        {
            _activeRun = run;
            _isRunActive = true;
        }
    }

    /// <summary>Unbinds the run started by BeginRun. Only the binding run can
    /// clear itself: _isRunActive is the external save gate too (a telemetry
    /// uploader flag), and a second run clearing it on subscription would let
    /// an old run's fetch commit while run B is still active</summary>
    public void EndRun(object run)
    {
        lock (_lock)
        {
            // Reference equality: an EndRun from a run that did not bind the store is ignored.
            if (_activeRun != run) return;
            _activeRun = null;
            _isRunActive = false;
        }
    }

    public ACTEffectiveProfile Snapshot(string userKey)
    {
        lock (_lock)
        {
            // An unusable store always serves the built-in profile.
            if (!_usable) return ACTEffectiveProfile.BuiltIn;
            // A missing revision hashes with an empty profile id, so users still get a stable
            // bucket.
            var profileId = _cache.Revision?.ProfileId ?? "";
            var bucket = Bucket(profileId, userKey ?? "");
            var effective = _cache.Effective(
                1, _now(), _fetchedThisSession, bucket);
            // A cached profile that fails the safety check falls back to the built-in one instead
            // of being applied.
            return ACTSyncRules.IsSafeProfile(effective.Values)
                ? effective
                : ACTEffectiveProfile.BuiltIn;
        }
    }

    public async Task<bool> RefreshIfNeededAsync(
        bool signedIn, Func<Task<ACTGatewayReply>>? fetch)
    {
        lock (_lock)
        {
            // Setting _isFetching under the lock lets only one fetch run at a time; others return
            // false immediately.
            if (!_usable || _isRunActive || _isFetching || !signedIn || fetch == null)
                return false;
            if (_lastFetch.HasValue && _now() - _lastFetch.Value < RefreshIntervalSeconds)
                return false;
            _isFetching = true;
        }

        var completed = false;
        try
        {
            var success = await FetchAsync(fetch);
            // Exceptions from the fetch count as failures, so _lastFetch is left unchanged and the
            // next call may retry at once.
            completed = success;
            return success;
        }
        catch (Exception)
        {
            completed = false;
            return false;
        }
        finally
        {
            lock (_lock)
            {
                _isFetching = false;
                // Only a success starts the 15-minute wait.
                if (completed) _lastFetch = _now();
            }
        }
    }

    private async Task<bool> FetchAsync(Func<Task<ACTGatewayReply>> fetch)
    {
        var reply = await fetch();
        // A fetch that spans a run boundary may not commit: an update between
        // the run's capture and result-build would change the displayed
        // headline mid-run
        if (IsRunActive || !reply.IsSuccess) return false;
        var now = _now();
        var parsed = ParseReply(reply.Payload, now);
        // A malformed or unparseable reply returns true, so it counts as completed and waits out
        // the interval like a good fetch.
        return parsed == null || Accept(parsed.Value.revision, parsed.Value.generation, now);
    }

    /// <summary>Null for malformed payloads and for revisions that fail to
    /// parse; the caller treats both as trusted no-ops</summary>
    public static (ACTProfileRevision revision, int generation)? ParseReply(
        JsonElement payload, double now)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("pointer", out var pointer)
            || pointer.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("revision", out var document)
            || document.ValueKind != JsonValueKind.Object)
            return null;
        // Rule rows may be strings or numbers on the wire; the generation
        // arrives raw
        string? activeRevision = pointer.TryGetProperty("activeRevision", out var revisionElement)
                                 && revisionElement.ValueKind == JsonValueKind.String
            ? revisionElement.GetString()
            : null;
        int? generation = pointer.TryGetProperty("generation", out var generationElement)
            ? ACTValue.Int(JsonElementConverter.ToClrValue(generationElement))
            : null;
        // The generation must be a positive integer and the revision id valid, or the whole reply
        // is ignored.
        if (!ACTProfileRevision.ValidIdentifier(activeRevision) || generation is null or <= 0)
            return null;
        // The revision document must name the same id as the pointer, so a mismatched pair is
        // rejected.
        if (!document.TryGetProperty("id", out var idElement)
            || idElement.ValueKind != JsonValueKind.String
            || idElement.GetString() != activeRevision)
            return null;
        if (!document.TryGetProperty("profile", out var profileElement)
            || profileElement.ValueKind != JsonValueKind.Object)
            return null;
        var revision = ACTProfileRevision.Parse(
            activeRevision!,
            JsonElementConverter.ToDictionary(profileElement),
            1, now);
        return revision == null ? ((ACTProfileRevision, int)?)null : (revision, generation.Value);
    }

    private bool Accept(ACTProfileRevision revision, int generation, double now)
    {
        lock (_lock)
        {
            // Rechecked under the lock because a run may have begun after FetchAsync's unlocked
            // check.
            if (_isRunActive || !_usable) return false;
            // Works on a copy so a rejected or unwritable merge leaves the live cache unchanged.
            var merged = _cache with { };
            if (!merged.Accept(revision, generation, 1, now)
                || !ACTSyncRules.IsSafeCache(merged))
                return true; // a good remote holdback, not a storage failure
            try { WriteAtomically(_path, merged.ToJson()); }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                return false; // storage failure: retryable next login window
            }
            // Memory is updated only after the file write succeeds, so disk and memory stay in
            // step.
            _cache = merged;
            _fetchedThisSession = true;
            return true;
        }
    }

    private static void WriteAtomically(string path, string text)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to a sibling temp file then moving it over the target means readers see either
        // the old or the new file, never a partial one.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }

    /// <summary>profileId + ":" + user, first six SHA-256 digest bytes
    /// over 2^48 (ACTSIMULATOR-PORT.md section 4)</summary>
    public static double Bucket(string profileId, string user)
    {
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(profileId + ":" + user));
        // Folds the first six digest bytes big-endian into a 48-bit integer; dividing by 2^48
        // (281474976710656) gives a value in [0, 1), e.g. bytes 80 00 00 00 00 00 give 0.5.
        var value = digest.Take(6).Aggregate(0UL, (sum, b) => (sum << 8) | b);
        return value / 281474976710656.0;
    }
}

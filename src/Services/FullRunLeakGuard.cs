using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

namespace QuadeLia.Services;

/// <summary>
/// Decides whether academic and simulator rows may be sent on the legacy upload path,
/// keeping full-run members out.
/// </summary>
public static class FullRunLeakGuard
{
    /// <summary>Flag-only form: rows flagged as full-run sections are not sent.</summary>
    public static bool ShouldUploadAcademicRow(CompletedTestData row)
        => row is not null && !FullRunMembership.IsRunMemberAcademicRow(row);

    /// <summary>
    /// Sends a row only if it is not a flagged run section and its TestUUID is not in the
    /// run's member set.
    /// </summary>
    public static bool ShouldUploadAcademicRow(CompletedTestData row, HashSet<string> runMemberIds)
        => row is not null && QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.MaySendOnLegacyPath(FullRunMembership.IsRunMemberAcademicRow(row), row.TestUUID.ToString(), runMemberIds);

    /// <summary>
    /// Bare-id predicate for simulator/full-run session rows, which carry ids rather than a
    /// CompletedTestData row: send iff not in the run's member set.
    /// </summary>
    public static bool ShouldUploadSimulatorRow(string resultId, HashSet<string> runMemberIds)
        => QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.MaySendOnLegacyPath(false, resultId, runMemberIds);

    /// <summary>
    /// Async form. Non-PBM rows are checked against the member ids plus session references;
    /// PBM rows are checked against run membership, and any failure reading it holds the row.
    /// </summary>
    public static async Task<bool> ShouldUploadCompletedTestAsync(CompletedTestData row)
    {
        // The flag check runs first, so a flagged section is refused without any membership read.
        if (!ShouldUploadAcademicRow(row))
            return false;
        var resultId = row.TestUUID.ToString();
        if (row.Subject != TestSubject.PBM)
        {
            // The no-op callback discards whatever FullRunRemoteRowRules reports; failures are
            // handled inside that call, not here.
            var act = await QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.AcademicLegacyMemberIdsAsync(
                FullRunMembership.MemberIdsWithSessionReferencesAsync,
                FullRunMembership.SessionReferenceMemberIds,
                static _ => { });
            return QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.MaySendOnLegacyPath(false, resultId, act);
        }
        // Any failure reading membership holds the row.
        try
        {
            // For PBM rows a membership read error returns false, so the row is held rather than
            // uploaded on a guess.
            if (await FullRunMembership.IsRunMemberResultIdAsync(resultId))
                return false;
        }
        catch (Exception) { return false; }
        // Session reference ids cover legs the run records do not list yet, such as pulled-back
        // loser legs.
        return QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.MaySendOnLegacyPath(false, resultId, FullRunMembership.SessionReferenceMemberIds());
    }

    /// <summary>Drops the run's own ACT legs from a session list; returns the list unchanged when there is nothing to exclude.</summary>
    public static List<ACTStoredSession> WithoutRunLegs(IEnumerable<ACTStoredSession> rows, HashSet<string> runMemberIds, DateTime? liveLegStartedUtc = null)
    {
        if (rows is null)
            return new List<ACTStoredSession>();
        // With no member ids and no live window nothing can match, so the filter is skipped; the
        // result is still a new list.
        if ((runMemberIds is null || runMemberIds.Count == 0) && !liveLegStartedUtc.HasValue)
            return rows.ToList();
        // A null member set is allowed when only the live window applies; an empty set keeps the
        // Contains calls below safe.
        var ids = runMemberIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return rows.Where(r => !IsRunLeg(r, ids, liveLegStartedUtc)).ToList();
    }

    /// <summary>A row is a run leg if it was taken no earlier than a minute before the live leg started, or if its key or record id is a run member.</summary>
    private static bool IsRunLeg(ACTStoredSession row, HashSet<string> runMemberIds, DateTime? liveLegStartedUtc)
    {
        if (row is null) return false;
        // Local times are converted to UTC before comparing. The one-minute slack also catches a
        // row stamped slightly before the recorded start, e.g. a start at 10:00:00Z excludes rows
        // taken at 09:59:00Z or later.
        if (liveLegStartedUtc.HasValue && row.Record?.DateTaken is { } t
            && (t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime()) >= liveLegStartedUtc.Value.AddMinutes(-1))
            return true;
        // Both the session key and the record id are checked, trimmed, because a leg may be listed
        // under either one.
        if (!string.IsNullOrWhiteSpace(row.Key) && runMemberIds.Contains(row.Key.Trim()))
            return true;
        var id = row.Record?.Id;
        return !string.IsNullOrWhiteSpace(id) && runMemberIds.Contains(id.Trim());
    }
}

/// <summary>
/// ACT session rows for the history view with the full run's own legs excluded, including the
/// live leg while it is in progress. When membership cannot be read or an ACT leg is unresolved,
/// an empty list is returned rather than a stale one.
/// </summary>
public sealed class FullRunExcludingACTRows : IACTSessionRows
{
    private readonly IACTSessionRows _inner;
    private readonly Func<Task<HashSet<string>>> _runMemberIds;
    private readonly Func<Task<bool>> _hasUnresolvedActLeg;
    private readonly Func<DateTime?> _liveActLegStartedUtc;

    public FullRunExcludingACTRows(
        IACTSessionRows inner,
        Func<Task<HashSet<string>>> runMemberIds,
        Func<Task<bool>>? hasUnresolvedActLeg = null,
        Func<DateTime?>? liveActLegStartedUtc = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _runMemberIds = runMemberIds ?? throw new ArgumentNullException(nameof(runMemberIds));
        _hasUnresolvedActLeg = hasUnresolvedActLeg ?? (FullRunMembership.HasUnresolvedActLegAsync);
        _liveActLegStartedUtc = liveActLegStartedUtc ?? (() => FullRunMembership.LiveActLegStartedUtc);
    }

    /// <summary>Set when the run membership cannot be read or an ACT leg remains unresolved.</summary>
    public bool MembershipUnavailable { get; private set; }

    public async Task<List<ACTStoredSession>> LoadAsync()
    {
        // The inner load is not guarded; its exceptions reach the caller and do not set
        // MembershipUnavailable.
        var rows = await _inner.LoadAsync();
        HashSet<string> ids;
        try
        {
            ids = await _runMemberIds();
            // An in-progress run with a component of unknown ACT membership could hide a leg that
            // is not yet listed, so nothing is shown rather than a list that might include it.
            if (await _hasUnresolvedActLeg())
            {
                MembershipUnavailable = true;
                return new();
            }
        }
        catch (Exception) { MembershipUnavailable = true; return new(); } // never a stale list
        MembershipUnavailable = false;
        // The live window is read after membership, so a leg that started during the awaits is
        // still excluded.
        return FullRunLeakGuard.WithoutRunLegs(rows, ids, _liveActLegStartedUtc());
    }

    public Task<int> InsertRemoteAsync(IReadOnlyList<QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTSessionRecord> sessions)
        => _inner.InsertRemoteAsync(sessions);

    public int TargetsRecorded => _inner.TargetsRecorded;

    public Task MarkPushedAsync(IReadOnlyCollection<string> keys) => _inner.MarkPushedAsync(keys);
}

/// <summary>
/// Full-run membership: result ids that belong to the current owner's run records, plus
/// attempts started in the live run.
/// </summary>
public static class FullRunMembership
{
    private static readonly object Lock = new();
    private static HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);
    private static string _idsOwner = string.Empty;
    private static readonly HashSet<string> LiveAttemptIds = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;
    private static DateTime? _liveActLegStartedUtc;
    internal static Func<string, Task<IReadOnlyList<FullRunRecord>>>? RecordsForOwner { get; set; }
    // TestUUIDs pulled back as loser legs this run, read from the pulled-leg store.
    internal static Func<HashSet<string>> PulledLegIds { get; set; }
        = static () => FullRunPulledLegStore.Shared.ReadAllIds();

    /// <summary>Records the start of the live ACT leg; rows from this window are excluded from history.</summary>
    public static void NoteActLegStarted(DateTime startedUtc)
    { lock (Lock) _liveActLegStartedUtc = startedUtc; }

    public static void ClearActLegWindow()
    { lock (Lock) _liveActLegStartedUtc = null; }

    public static DateTime? LiveActLegStartedUtc { get { lock (Lock) return _liveActLegStartedUtc; } }

    /// <summary>An engine attempt started — it counts as a member before the run's records list it.</summary>
    public static void NoteLegStarted(string attemptId)
    {
        // Blank ids are ignored. Live ids stay in the set until process exit; Invalidate does not
        // clear them.
        if (string.IsNullOrWhiteSpace(attemptId)) return;
        lock (Lock) LiveAttemptIds.Add(attemptId);
    }

    public static void Invalidate()
    { lock (Lock) _loaded = false; }

    public static async Task<bool> IsRunMemberResultIdAsync(string resultId)
    {
        if (string.IsNullOrWhiteSpace(resultId)) return false;
        // Trimmed here because member ids are stored trimmed; matching ignores case.
        return (await MemberIdsAsync()).Contains(resultId.Trim());
    }

    public static async Task<bool> HasUnresolvedActLegAsync()
    {
        var owner = CurrentOwnerUidForMembership();
        // With no signed-in owner there is no run to wait on, so history is not blocked.
        if (string.IsNullOrWhiteSpace(owner))
            return false;
        var records = RecordsForOwner is null
            ? await FullRunRecordStore.Shared.LoadOwnerAsync(owner, true, true)
            : await RecordsForOwner(owner);
        return records.Any(r => r.IsInProgress &&
            r.Components.Any(c => c.HasUnknownActMembership));
    }

    private static string CurrentOwnerUidForMembership()
        => OwnerUidSource() ?? string.Empty;

    // Loser attempt ids across the current owner's run records.
    public static async Task<HashSet<string>> LoserIdsAsync()
    {
        var owner = OwnerUidSource() ?? string.Empty;
        var losers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // No owner means no records can be read, so an empty set is returned.
        if (string.IsNullOrWhiteSpace(owner)) return losers;
        var records = RecordsForOwner is null
            ? await FullRunRecordStore.Shared.LoadOwnerAsync(owner, true, true)
            : await RecordsForOwner(owner);
        // Same owner re-check as MemberIdsAsync: records loaded for a previous owner are not
        // returned as this owner's losers.
        if (!string.Equals(owner, OwnerUidSource() ?? string.Empty, StringComparison.Ordinal))
            throw new InvalidOperationException("Owner changed while reading run losers.");
        foreach (var r in records)
            foreach (var id in r.LoserAttemptIds) losers.Add(id);
        return losers;
    }

    /// <summary>
    /// An empty or null loser set means no loser, with no lookup done.
    /// </summary>
    public static bool IsLoserResultId(string resultId, HashSet<string> loserIds)
        => !string.IsNullOrWhiteSpace(resultId) && loserIds is { Count: > 0 } && loserIds.Contains(resultId);

    /// <summary>Member ids from the current session reader plus pulled-back legs; read failures are ignored.</summary>
    public static HashSet<string> SessionReferenceMemberIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reader = FullTestSessionReaderService.Current;
            // The capture is tied to the current owner and run generation; a null capture adds
            // nothing.
            var owner = reader?.CaptureForSession(OwnerUidSource() ?? string.Empty, FullRunHost.CurrentGeneration());
            if (reader != null && owner != null)
                ids.UnionWith(reader.ReadMemberIds(owner));
        }
        catch (Exception) { }

        // Each source has its own try, so a failing session reader still leaves the pulled-leg ids
        // in the result, and the reverse.
        try { ids.UnionWith(PulledLegIds?.Invoke() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
        catch (Exception) { }
        return ids;
    }

    /// <summary>The run's loser ids from the session reader.</summary>
    public static HashSet<string> SessionLoserIds()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reader = FullTestSessionReaderService.Current;
            var o = reader?.CaptureForSession(OwnerUidSource() ?? string.Empty, FullRunHost.CurrentGeneration());
            if (reader != null && o != null)
                ids.UnionWith(reader.ReadLoserIds(o));
        }
        catch (Exception) { }
        return ids;
    }

    /// <summary>The winning result id for a plan step from the session reader, or null.</summary>
    public static string? SessionWinnerResultId(string runId, string code)
    {
        // Blank inputs return null with no reader access. Only runId is trimmed; code is passed as
        // given.
        if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(code)) return null;
        try
        {
            var reader = FullTestSessionReaderService.Current;
            var o = reader?.CaptureForSession(OwnerUidSource() ?? string.Empty, FullRunHost.CurrentGeneration());
            if (reader != null && o != null
                && reader.TryGetWinnerResultId(o, runId.Trim(), code, out var id))
                return id;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Run member ids plus the session reference ids.</summary>
    public static async Task<HashSet<string>> MemberIdsWithSessionReferencesAsync()
    {
        var ids = await MemberIdsAsync();
        ids.UnionWith(SessionReferenceMemberIds());
        return ids;
    }

    /// <summary>
    /// Run member result ids, re-derived on every query from the current owner's run records,
    /// plus live attempt ids. Throws if the owner changes during the read.
    /// </summary>
    public static async Task<HashSet<string>> MemberIdsAsync()
    {
        var owner = OwnerUidSource() ?? string.Empty;
        var fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(owner))
        {
            var records = RecordsForOwner is null
                ? await FullRunRecordStore.Shared.LoadOwnerAsync(owner, true, true)
                : await RecordsForOwner(owner);
            fresh.UnionWith(QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.RecordMemberIds(records));
        }
        // The owner is read again after the await; if a sign-in change happened mid-load, the
        // records belong to someone else and must not become the cached set.
        if (!string.Equals(owner, OwnerUidSource() ?? string.Empty, StringComparison.Ordinal))
            throw new InvalidOperationException("Owner changed while reading run membership.");
        lock (Lock)
        {
            _ids = fresh;
            _idsOwner = owner;
            _loaded = true;
            // Returns a copy, so callers may mutate it (MemberIdsWithSessionReferencesAsync unions
            // into it) without touching _ids or LiveAttemptIds. Live attempt ids are added on
            // every read, even when the owner is empty.
            return new HashSet<string>(_ids.Concat(LiveAttemptIds), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Source of the current owner uid.</summary>
    internal static Func<string> OwnerUidSource { get; set; }
        = static () => (FullRunHost.CurrentOwnerUid() ?? string.Empty).Trim();

    /// <summary>Whether a row's flags or preset key mark it as a full-run section.</summary>
    public static bool IsRunMemberAcademicRow(bool isFullAstb, bool isFullOar, string? fullRunPresetKey)
        => QuadeLia.Services.FullTestSession.FullRunRemoteRowRules.IsRunSectionRow(isFullAstb, isFullOar, fullRunPresetKey);

    /// <summary>Overload for raw-row callers: flags only, no local records.</summary>
    public static bool IsRunMemberAcademicRow(CompletedTestData? row)
        => row is not null && IsRunMemberAcademicRow(row.IsFullASTB, row.IsFullOAR, row.FullRunPresetKey);
}

/// <summary>
/// Per-run plan-step progress: which plan codes a full-run session has completed.
/// </summary>
public sealed class FullRunProgress
{
    public string SessionId { get; init; } = "";
    public FullRunKind Kind { get; init; }
    public string PresetKey { get; init; } = "";
    public IReadOnlyList<string> CompletedPlanCodes { get; init; } = Array.Empty<string>();
    public DateTime LastUpdated { get; init; }
}

/// <summary>
/// Write-through local store of full-run progress: completed plan steps per session, kept in the
/// app's shared SQLite database.
/// </summary>
public static class FullRunProgressStore
{
    private static readonly string DatabasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvveRa.db3");

    private static SQLite.SQLiteAsyncConnection? _database;
    private static bool _tableReady;
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Records a completed plan step for a session, creating the session row on first use.
    /// </summary>
    public static async Task MarkPlanStepCompletedAsync(string sessionId, FullRunKind kind, string presetKey, string planCode)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(planCode))
            return;

        try
        {
            // One gate serialises the read-modify-write of the JSON code list; without it two
            // concurrent marks could each read the old list, and one step would be lost.
            await Gate.WaitAsync();
            try
            {
                var db = await EnsureReadyAsync();
                var code = NormalizeCode(planCode);
                // The session id is trimmed for both lookup and insert, so " a" and "a" map to the
                // same row.
                var row = await db.FindAsync<FullRunSessionEntity>(sessionId.Trim());
                var codes = row is null ? new List<string>() : DeserializeCodes(row.CompletedPlanCodes);

                // Case-insensitive dedupe; SerializeCodes also normalises, dedupes and sorts, e.g.
                // ["b2","A1","B2"] is stored as ["A1","B2"].
                if (!codes.Contains(code, StringComparer.OrdinalIgnoreCase))
                    codes.Add(code);

                // Local time, not UTC; LastUpdated is compared only against other values from this
                // store.
                var now = DateTime.Now;

                if (row is null)
                {
                    await db.InsertAsync(new FullRunSessionEntity
                    {
                        SessionId = sessionId.Trim(),
                        Kind = (int)kind,
                        PresetKey = presetKey ?? "",
                        CompletedPlanCodes = SerializeCodes(codes),
                        StartedAt = now,
                        LastUpdated = now,
                    });
                }
                else
                {
                    row.Kind = (int)kind;
                    // A blank preset key never overwrites a stored one, but kind is always
                    // replaced by the latest call.
                    row.PresetKey = string.IsNullOrWhiteSpace(presetKey) ? row.PresetKey : presetKey;
                    row.CompletedPlanCodes = SerializeCodes(codes);
                    row.LastUpdated = now;
                    await db.UpdateAsync(row);
                }
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (Exception) { }
    }

    public static async Task<IReadOnlyDictionary<string, FullRunProgress>> LoadAllAsync()
    {
        try
        {
            await Gate.WaitAsync();
            try
            {
                var db = await EnsureReadyAsync();
                var rows = await db.Table<FullRunSessionEntity>().ToListAsync();
                var map = new Dictionary<string, FullRunProgress>(StringComparer.OrdinalIgnoreCase);

                foreach (var row in rows)
                {
                    if (string.IsNullOrWhiteSpace(row.SessionId))
                        continue;

                    // Duplicate session ids that differ only in case collapse to the last row
                    // read.
                    map[row.SessionId] = new FullRunProgress
                    {
                        SessionId = row.SessionId,
                        Kind = (FullRunKind)row.Kind,
                        PresetKey = row.PresetKey ?? "",
                        CompletedPlanCodes = DeserializeCodes(row.CompletedPlanCodes),
                        LastUpdated = row.LastUpdated,
                    };
                }

                return map;
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (Exception)
        {
            return new Dictionary<string, FullRunProgress>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Whether any progress row with a session id exists.</summary>
    public static async Task<bool> HasDeviceOnlyRunRecordAsync()
    {
        // Unlike the other methods this one lets database errors reach the caller.
        await Gate.WaitAsync();
        try
        {
            return await HasAnyRunRecordAsync(await EnsureReadyAsync());
        }
        finally
        {
            Gate.Release();
        }
    }

    internal static async Task<bool> HasDeviceOnlyRunRecordAsync(string databasePath)
    {
        // A separate connection on the given file that always closes, so it never replaces the
        // cached handle.
        var db = new SQLite.SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
        try
        {
            // Set on each connection, since a busy timeout applies only to the connection that
            // sets it.
            await db.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
            await db.CreateTableAsync<FullRunSessionEntity>();
            return await HasAnyRunRecordAsync(db);
        }
        finally { await db.CloseAsync(); }
    }

    private static async Task<bool> HasAnyRunRecordAsync(SQLite.SQLiteAsyncConnection db)
    {
        return await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM FullRunSessions WHERE SessionId IS NOT NULL AND TRIM(SessionId) <> '';") > 0;
    }

    /// <summary>Close the cached connection handle before the database file is replaced or
    /// removed; it reopens lazily.</summary>
    public static async Task CloseAsync()
    {
        try
        {
            await Gate.WaitAsync();
            try
            {
                if (_database is not null)
                    await _database.CloseAsync();
            }
            finally
            {
                // Reset in finally so that after a failed close the next call still reopens a
                // connection and recreates the table.
                _database = null;
                _tableReady = false;
                Gate.Release();
            }
        }
        catch (Exception) { }
    }

    private static async Task<SQLite.SQLiteAsyncConnection> EnsureReadyAsync()
    {
        // Callers must hold Gate; this lazy init has no lock of its own.
        if (_tableReady && _database is not null)
            return _database;

        // Shared database file: wait on write contention rather than fail fast.
        _database ??= new SQLite.SQLiteAsyncConnection(DatabasePath, storeDateTimeAsTicks: true);
        await _database.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        await _database.CreateTableAsync<FullRunSessionEntity>();
        _tableReady = true;
        return _database;
    }

    [SQLite.Table("FullRunSessions")]
    public sealed class FullRunSessionEntity
    {
        /// <summary>
        /// Text primary key. SQLite compares it case-sensitively, while LoadAllAsync keys the map
        /// ignoring case.
        /// </summary>
        [SQLite.PrimaryKey]
        public string SessionId { get; set; } = "";

        public int Kind { get; set; }

        public string PresetKey { get; set; } = "";

        /// <summary>
        /// JSON array of normalised, distinct, sorted plan codes.
        /// </summary>
        public string CompletedPlanCodes { get; set; } = "[]";

        public DateTime StartedAt { get; set; }

        public DateTime LastUpdated { get; set; }
    }

    private static string NormalizeCode(string code)
        => code.Trim().ToUpperInvariant();

    private static List<string> DeserializeCodes(string? json)
    {
        try
        {
            // Blank, null-literal or malformed JSON reads as no completed steps rather than an
            // error, so the next write overwrites it.
            return string.IsNullOrWhiteSpace(json)
                ? new List<string>()
                : System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    private static string SerializeCodes(IEnumerable<string> codes)
        => System.Text.Json.JsonSerializer.Serialize(codes
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(NormalizeCode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToList());
}

/// <summary>
/// Outcome of importing a remote full-run record: its disposition, any refusal reason and
/// detail, and the decoded record.
/// </summary>
internal sealed class FullRunRemoteImportResult
{
    /// <summary>The import was refused with the given reason.</summary>
    internal static FullRunRemoteImportResult Refused(string refusal, string detail = "")
        => new() { Disposition = QuadeLia.Services.FullTestSession.FullRunRemoteHydrationDisposition.Refused, Refusal = refusal ?? string.Empty, Detail = detail ?? "" };

    /// <summary>Project the hydration plan into the app type that carries the decoded record.</summary>
    internal static FullRunRemoteImportResult FromPlan(QuadeLia.Services.FullTestSession.FullRunRemoteHydrationPlan? plan)
        => plan is null
            ? Refused("import_not_decided")
            : new FullRunRemoteImportResult { Disposition = plan.Disposition, Refusal = plan.Refusal ?? string.Empty, Detail = plan.Detail ?? "", Record = plan.Record };

    /// <summary>
    /// Neither factory sets this, so it is false unless set by another initializer.
    /// </summary>
    public bool Wrote { get; init; }
    public FullRunRecord? Record { get; init; }
    public QuadeLia.Services.FullTestSession.FullRunRemoteHydrationDisposition Disposition { get; init; }
    public string Refusal { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

/*
 * Shared builders for the full-run tests. They make a fresh academic run record, session documents
 * and server replies in the sync JSON shape, an owner authority that returns a fixed uid and
 * generation, and an HTTP client whose handler answers in-process. MemoryRunStore keeps each
 * record as a JSON string. Every Get or Load therefore returns a new copy, and changes persist
 * only through Put or UpdateAsync.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.FullTestSession;
using Xunit;

namespace QuadeLia.Tests.FullRun;

/// <summary>Run records, session documents and replies the full-run tests make.</summary>
internal static class FullRunTestData
{
    public const string Owner = "owner-1";
    public const string At = "2025-01-02T03:04:05.000Z";

    public static FullRunRecord NewAcadRun()
    {
        // The record uses the acad preset's bundled snapshot and lock hash, with components in
        // preset order. It is created for Owner at generation 1 with a new uppercase run id.
        var (snapshot, hash) = FullRunCanonicalJson.BundledSnapshot("acad");
        var components = AstbRunPlanLoader.PresetOrder("acad").Select(c => (c.Code, c.Kind)).ToList();
        var record = FullRunRecord.Create(Owner, 1, FullRunRecord.NewUpperUuid(), FullRunKind.AcademicASTB, "acad",
            components, snapshot, hash, null, false, DateTime.UtcNow);
        record.FirstSendAuthorized = true;
        return record;
    }

    /// <summary>
    /// The ref is built from the session id and the code's test type only. The attempt id does not
    /// appear in it, so every attempt at one leg gets the same ref.
    /// </summary>
    public static string WinnerRef(string code, string sessionId, string attemptId)
        => "academicTests/" + sessionId + "_" + FullTestSessionProtocol.TestTypeForCode(code);

    /// <summary>A valid session document of an acad run; completed maps index to attempt id.</summary>
    public static JsonObject Session(FullRunRecord run, int revision, IReadOnlyDictionary<int, string>? completed = null,
        JsonObject? appliedOps = null)
    {
        // With no map, every component is written as pending and componentsCompleted is 0.
        completed ??= new Dictionary<int, string>();
        var components = new JsonArray();
        foreach (var c in run.Components)
        {
            // A completed entry gets the attempt id, a winner ref, a 64-character hash made of
            // 'a's, and At timestamps.
            var node = new JsonObject { ["index"] = c.Index, ["code"] = c.Code, ["kind"] = c.Kind };
            if (completed.TryGetValue(c.Index, out var attempt))
            {
                node["status"] = "completed";
                node["attemptId"] = attempt;
                node["resultRef"] = WinnerRef(c.Code, run.RunId, attempt);
                node["resultHash"] = new string('a', 64);
                node["completedPlatform"] = "Windows";
                node["completedAtClient"] = At;
                node["completedAt"] = At;
                node["late"] = false;
                node["qaShortened"] = false;
            }
            else
            {
                node["status"] = "pending";
            }
            components.Add(node);
        }
        // Mirrors the run's id, exam, preset, snapshot and lock hash. The writer is the protocol's
        // WriterName; the sync tests replace exam or writer to get UpdateRequired or Refused.
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["sessionId"] = run.RunId,
            ["exam"] = run.Exam,
            ["preset"] = run.Preset,
            ["planVersion"] = 1,
            ["snapshot"] = run.Snapshot,
            ["lockHash"] = run.LockHash,
            ["testRun"] = false,
            ["status"] = "inProgress",
            ["componentsExpected"] = run.Components.Count,
            ["componentsCompleted"] = completed.Count,
            ["revision"] = revision,
            ["conflictOverflow"] = 0,
            ["originPlatform"] = "Windows",
            ["originAppVersion"] = "1.0.0",
            ["lastPlatform"] = "Windows",
            ["createdAtClient"] = At,
            ["createdAt"] = At,
            ["updatedAt"] = At,
            ["completedAt"] = null,
            ["abandonedAt"] = null,
            ["writer"] = FullTestSessionProtocol.WriterName,
            ["qaShortened"] = false,
            ["actProfileSnapshot"] = null,
            ["components"] = components,
            ["conflicts"] = new JsonArray(),
            ["appliedOps"] = appliedOps ?? new JsonObject(),
        };
    }

    /// <summary>
    /// Wraps the session in a reply with no results and decodes it through
    /// FullTestSessionReply.Decode, taking the first session. Test documents thus go through the
    /// same parsing as server replies.
    /// </summary>
    public static FullTestSessionSessionDoc Doc(JsonObject session)
        => FullTestSessionReply.Decode(Reply(new JsonArray(), session).ToJsonString()).Sessions[0];

    /// <summary>
    /// The envelope carries server time and change time At, with paused and entryHidden false.
    /// Sessions are added in the order given.
    /// </summary>
    public static JsonObject Reply(JsonArray results, params JsonObject[] sessions)
    {
        var list = new JsonArray();
        foreach (var s in sessions) list.Add(s);
        return new JsonObject
        {
            ["serverTime"] = At,
            ["paused"] = false,
            ["entryHidden"] = false,
            ["fullRunsChangedAt"] = At,
            ["results"] = results,
            ["sessions"] = list,
        };
    }

    /// <summary>The server's answer to a batch holding the run's start op: applied at revision 1.</summary>
    public static string StartReply(FullRunRecord run, string opId)
    {
        // The session's appliedOps map, keyed by op id, records the start op as applied at
        // revision 1.
        var applied = new JsonObject
        {
            [opId] = new JsonObject { ["op"] = "start", ["outcome"] = "applied", ["revision"] = 1, ["at"] = At },
        };
        // The result entry echoes the op id. The outbox tests swap this id out, or empty the
        // sessions, to get a reply it does not apply.
        var result = new JsonObject
        {
            ["opId"] = opId, ["outcome"] = "applied", ["revision"] = 1, ["status"] = "inProgress", ["testRun"] = false,
        };
        return Reply(new JsonArray(result), Session(run, 1, appliedOps: applied)).ToJsonString();
    }

    /// <summary>
    /// Each capture yields the given uid and generation.
    /// </summary>
    public static FullTestSessionOwnerAuthority Authority(string uid = Owner, long generation = 1)
        => new(() => (uid, generation));

    public static FullTestSessionOwnerToken Capture(IFullTestSessionOwnerAuthority authority)
    {
        // Fails the test at once if no owner token can be captured.
        Assert.True(authority.TryCapture(out var token));
        return token!;
    }

    public static FullTestSessionClient Client(IFullTestSessionOwnerAuthority authority, Func<HttpRequestMessage, string, HttpResponseMessage> answer)
        => new(new HttpClient(new Handler(answer)), new Uri("http://127.0.0.1:1/fullTestSessionSync"), authority, new Tokens());

    public static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Answers every request on this machine; nothing leaves it.</summary>
    private sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reads the request body so the answer function can inspect or record what the client
            // sent.
            var body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return answer(request, body);
        }
    }

    private sealed class Tokens : IFullTestSessionTokenSource
    {
        /// <summary>
        /// The token echoes the owner's uid and generation, with a fixed value "t".
        /// </summary>
        public Task<FullTestSessionAccessToken> GetAsync(FullTestSessionOwnerToken owner, CancellationToken cancellationToken)
            => Task.FromResult(new FullTestSessionAccessToken { OwnerUid = owner.OwnerUid, Generation = owner.Generation, Token = "t" });

        /// <summary>
        /// Refresh always reports success.
        /// </summary>
        public Task<bool> RefreshAsync(FullTestSessionOwnerToken owner, CancellationToken cancellationToken)
            => Task.FromResult(true);
    }
}

/// <summary>A run store in memory with the real store's update rules (copy, mutate, keep on true).</summary>
internal sealed class MemoryRunStore : IFullTestSessionRunStore
{
    /// <summary>
    /// Run ids are compared ignoring case, so ids that differ only in letter case share one row.
    /// </summary>
    private readonly Dictionary<string, string> _rows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names a file in the temp folder; nothing in this class writes to it.
    /// </summary>
    public string Path => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fullrun-tests.db");

    public void Put(FullRunRecord record) => _rows[record.RunId] = record.ToJson();

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an id that was never Put.
    /// </summary>
    public FullRunRecord Get(string runId) => FullRunRecord.FromJson(_rows[runId]);

    /// <summary>
    /// Looks up by run id alone and returns null for an unknown id.
    /// </summary>
    public Task<FullRunRecord?> LoadAsync(string ownerUid, string runId)
        => Task.FromResult(_rows.TryGetValue(runId, out var json) ? FullRunRecord.FromJson(json) : null);

    /// <summary>
    /// Parses every stored row and keeps only the given owner's records.
    /// </summary>
    public Task<IReadOnlyList<FullRunRecord>> LoadOwnerAsync(string ownerUid, bool requireCompleteMembership)
        => Task.FromResult<IReadOnlyList<FullRunRecord>>(_rows.Values.Select(FullRunRecord.FromJson)
            .Where(r => r.OwnerUid == ownerUid).ToList());

    /// <summary>
    /// Returns null when the row is missing, the owner differs, or a generation is given and
    /// differs from the record's. It also returns null when mutate returns false, and only a true
    /// result writes the mutated copy back. For example, a record at generation 1 updated with
    /// generation 2 is left as it was.
    /// </summary>
    public Task<FullRunRecord?> UpdateAsync(string ownerUid, string runId, long? generation, Func<FullRunRecord, bool> mutate)
    {
        if (!_rows.TryGetValue(runId, out var json)) return Task.FromResult<FullRunRecord?>(null);
        var record = FullRunRecord.FromJson(json);
        if (record.OwnerUid != ownerUid || (generation is { } g && record.Generation != g) || !mutate(record))
            return Task.FromResult<FullRunRecord?>(null);
        _rows[runId] = record.ToJson();
        return Task.FromResult<FullRunRecord?>(record);
    }

    /// <summary>
    /// Always reports no quarantined file for any owner.
    /// </summary>
    public bool HasQuarantinedFileForOwner(string ownerUid) => false;
}

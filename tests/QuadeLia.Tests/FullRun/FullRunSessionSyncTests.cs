/*
 * Covers full-run cloud sync. The bundled run plans must have canonical snapshots and distinct
 * lock hashes. The outbox freezes pending ops into a batch, posts it, and applies only a reply
 * that answers that batch. A failed send backs off and then resends the same body. The drainer
 * settles an owner's runs. The on-disk mirror of session documents keeps the highest revision.
 * Hydration turns remote session documents into local run records. Requests go to an in-process
 * handler, runs live in MemoryRunStore, and state after each call is read back from the store.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.FullTestSession;
using Xunit;
using static QuadeLia.Tests.FullRun.FullRunTestData;

namespace QuadeLia.Tests.FullRun;

public class FullRunSessionSyncTests
{
    [Fact]
    public void RunPlanShipsNinePartsAndEachPresetLocksItsOwnCanonicalSnapshot()
    {
        // The "all" preset lists nine plan codes in this order.
        Assert.Equal(new[] { "MST", "RCT", "MCT", "ANIT", "UAV", "TI", "DLT", "RC", "ACT" }, AstbRunPlanLoader.PresetCodes("all"));
        var hashes = new HashSet<string>();
        // Each preset's bundled snapshot must already be canonical, with canonicalizing it
        // changing nothing. Its hash must be the SHA-256 hex of that snapshot and must differ from
        // every other preset's hash.
        foreach (var preset in new[] { "all", "anit", "acad", "sims", "oar" })
        {
            var (snapshot, hash) = FullRunCanonicalJson.BundledSnapshot(preset);
            Assert.Equal(snapshot, FullRunCanonicalJson.Canonicalize(snapshot));
            Assert.Equal(FullRunCanonicalJson.Sha256Hex(snapshot), hash);
            Assert.True(hashes.Add(hash));
        }
        // The five preset hashes must equal the outbox's bundled production lock set exactly, so a
        // preset missing from that set fails here.
        Assert.Equal(hashes, FullTestSessionOutboxState.BundledProductionLockHashes());
    }

    [Fact]
    public async Task OutboxFreezesTheStartSendsItAndAppliesTheReply()
    {
        var run = NewAcadRun();
        var store = new MemoryRunStore();
        store.Put(run);
        var authority = Authority();
        var owner = Capture(authority);
        // A fresh acad record holds exactly one pending op, which the sent body must carry.
        var startOpId = run.PendingOps.Single().OpId;
        string? sent = null;
        var client = Client(authority, (_, body) => { sent = body; return Json(HttpStatusCode.OK, StartReply(run, startOpId)); });
        var outbox = new FullTestSessionOutbox(store, client, authority, new FullTestSessionClientInfo { Platform = "Windows" },
            FullTestSessionOutboxState.BundledProductionLockHashes(), null, null, false);
        FullTestSessionReply? sunk = null;
        outbox.AcceptedReplySink = (reply, _) => sunk = reply;

        var outcome = await outbox.SendRunAsync(run, owner, default);

        Assert.Equal(FullTestSessionOutboxDisposition.Delivered, outcome.Disposition);
        Assert.Equal(1, outcome.AcknowledgedCount);
        // The first op in the posted JSON carries the start op's id, so the frozen batch is what
        // went out.
        Assert.Equal(startOpId, JsonNode.Parse(sent!)!["ops"]![0]!["opId"]!.GetValue<string>());
        var stored = store.Get(run.RunId);
        // After the applied reply, the op leaves the pending list and the cloud revision takes the
        // reply's 1. The active batch is cleared.
        Assert.Empty(stored.PendingOps);
        Assert.Equal(1, stored.Cloud!.Revision);
        Assert.Null(stored.Cloud.ActiveBatch);
        Assert.NotNull(sunk);
    }

    [Fact]
    public async Task AFailedSendKeepsTheFrozenBatchAndTheRetryResendsTheSameBytes()
    {
        var run = NewAcadRun();
        var store = new MemoryRunStore();
        store.Put(run);
        var authority = Authority();
        var owner = Capture(authority);
        var bodies = new List<string>();
        var now = DateTime.UtcNow;
        // Every request is answered with 503 and each body is kept, so the resends can be
        // compared.
        var client = Client(authority, (_, body) => { bodies.Add(body); return Json(HttpStatusCode.ServiceUnavailable, "{}"); });
        var outbox = new FullTestSessionOutbox(store, client, authority, new FullTestSessionClientInfo { Platform = "Windows" },
            FullTestSessionOutboxState.BundledProductionLockHashes(), () => now, null, false);

        var first = await outbox.SendRunAsync(run, owner, default);
        Assert.Equal(FullTestSessionOutboxDisposition.Retry, first.Disposition);
        Assert.True(first.Retry.ShouldRetry);
        var held = store.Get(run.RunId);
        // The failed send leaves the batch frozen on the record and counts one retry attempt.
        Assert.NotNull(held.Cloud!.ActiveBatch);
        Assert.Equal(1, held.Cloud.RetryAttempt);

        // Inside the backoff nothing is sent; after it the very same body goes out again.
        Assert.Equal("backoff", (await outbox.SendRunAsync(held, owner, default)).Message);
        // One second past NextRetryAtUtc, the next call is allowed to send again.
        now = held.Cloud.NextRetryAtUtc!.Value.AddSeconds(1);
        await outbox.SendRunAsync(store.Get(run.RunId), owner, default);
        Assert.Equal(2, bodies.Count);
        // Both bodies are identical: the retry resends the frozen batch rather than rebuilding it.
        Assert.Equal(bodies[0], bodies[1]);
        Assert.Single(store.Get(run.RunId).PendingOps);
    }

    [Theory]
    [InlineData("wrong_op", "op_id_mismatch")]
    [InlineData("no_session_doc", "touched_session_missing")]
    public async Task AReplyThatDoesNotAnswerTheBatchIsNotApplied(string fault, string expected)
    {
        var run = NewAcadRun();
        var store = new MemoryRunStore();
        store.Put(run);
        var authority = Authority();
        var startOpId = run.PendingOps.Single().OpId;
        var reply = JsonNode.Parse(StartReply(run, startOpId))!.AsObject();
        // The "wrong_op" case gives the result a fresh op id that matches nothing in the batch.
        // The other case empties the session list, so the reply lacks the touched session.
        if (fault == "wrong_op") reply["results"]![0]!["opId"] = FullRunRecord.NewUpperUuid();
        else reply["sessions"] = new JsonArray();
        var client = Client(authority, (_, _) => Json(HttpStatusCode.OK, reply.ToJsonString()));
        var outbox = new FullTestSessionOutbox(store, client, authority, new FullTestSessionClientInfo(),
            FullTestSessionOutboxState.BundledProductionLockHashes(), null, null, false);

        var outcome = await outbox.SendRunAsync(run, Capture(authority), default);

        // Either fault gives Retry with its own message, and the start op stays pending.
        Assert.Equal(FullTestSessionOutboxDisposition.Retry, outcome.Disposition);
        Assert.Equal(expected, outcome.Message);
        Assert.Single(store.Get(run.RunId).PendingOps);
    }

    [Fact]
    public async Task DrainPassSettlesTheOwnersRunsAndAnotherOwnerStopsIt()
    {
        var run = NewAcadRun();
        var store = new MemoryRunStore();
        store.Put(run);
        var authority = Authority();
        var startOpId = run.PendingOps.Single().OpId;
        var client = Client(authority, (_, _) => Json(HttpStatusCode.OK, StartReply(run, startOpId)));
        var outbox = new FullTestSessionOutbox(store, client, authority, new FullTestSessionClientInfo(),
            FullTestSessionOutboxState.BundledProductionLockHashes(), null, null, false);
        // ConfigStore keeps the last reply's flags in memory for the config gate.
        var configs = new ConfigStore();
        var drainer = new FullTestSessionRuntimeDrainer(store, outbox,
            new FullTestSessionRuntimeConfigGate(client, configs, authority), authority, new FullTestSessionClientInfo(), null);

        // The pending start op counts as unresolved work for Owner until one drain pass delivers
        // it.
        Assert.True(await drainer.HasUnresolvedWorkAsync(Owner));
        var result = await drainer.RunAsync(default);
        Assert.Equal(1, result.Delivered);
        Assert.False(result.Unresolved);
        Assert.False(await drainer.HasUnresolvedWorkAsync(Owner));

        // This drainer's authority reports an owner other than Owner, and the pass comes back with
        // OwnerChanged.
        var signedOut = new FullTestSessionRuntimeDrainer(store, outbox,
            new FullTestSessionRuntimeConfigGate(client, configs, Authority("")), Authority(""), new FullTestSessionClientInfo(), null);
        Assert.True((await signedOut.RunAsync(default)).OwnerChanged);
    }

    [Fact]
    public void MirrorAddsKeepsAndIgnoresLowerRevisions()
    {
        // The mirror writes under this directory, which is deleted in the finally block.
        var dir = Directory.CreateTempSubdirectory("fullrun-mirror").FullName;
        try
        {
            var run = NewAcadRun();
            var authority = Authority();
            var owner = Capture(authority);
            var mirror = new FullTestSessionMirrorStore(dir, authority);
            var rev2 = Doc(Session(run, 2));
            var rev1 = Doc(Session(run, 1));

            // Applying revision 2 first gives Added. Applying it again gives Identical, and
            // revision 1 after it gives IgnoredLower.
            var first = mirror.ApplySessions(new[] { rev2 }, owner);
            var again = mirror.ApplySessions(new[] { rev2, rev1 }, owner);

            Assert.Equal(new[] { FullTestSessionMergeDisposition.Added }, first.Dispositions);
            Assert.Equal(new[] { FullTestSessionMergeDisposition.Identical, FullTestSessionMergeDisposition.IgnoredLower }, again.Dispositions);
            // A new store on the same directory loads revision 2, so the mirror kept the higher
            // revision on disk.
            Assert.Equal(2, new FullTestSessionMirrorStore(dir, authority).Load(owner).Sessions.Single().Revision);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RemoteSessionIsAdoptedThenUnchangedThenMergedWhenTheServerMovesOn()
    {
        var run = NewAcadRun();
        var mst = FullRunRecord.NewUpperUuid();
        // With no local record, a revision-2 document with leg 0 completed is adopted. The record
        // takes generation 3 from the argument and remote revision 2. Its next component is RCT,
        // the first leg not completed.
        var adopt = FullRunRemoteHydration.Plan(Doc(Session(run, 2, new Dictionary<int, string> { [0] = mst })), Owner, 3, DateTime.UtcNow, null);
        Assert.Equal(FullRunRemoteHydrationDisposition.AdoptStored, adopt.Disposition);
        var local = adopt.Record!;
        Assert.Equal(3, local.Generation);
        Assert.Equal("RCT", local.NextComponent!.Code);
        Assert.Equal(2, local.Remote!.Revision);

        // The same document against the adopted record changes nothing.
        var same = FullRunRemoteHydration.Plan(Doc(Session(run, 2, new Dictionary<int, string> { [0] = mst })), Owner, 3, DateTime.UtcNow, local);
        Assert.Equal(FullRunRemoteHydrationDisposition.Unchanged, same.Disposition);

        var rct = FullRunRecord.NewUpperUuid();
        // Revision 3 with leg 1 also completed merges in that leg's attempt id and moves the next
        // component to MCT.
        var merged = FullRunRemoteHydration.Plan(Doc(Session(run, 3, new Dictionary<int, string> { [0] = mst, [1] = rct })), Owner, 3, DateTime.UtcNow, local);
        Assert.Equal(FullRunRemoteHydrationDisposition.Merge, merged.Disposition);
        Assert.Equal(rct, merged.Record!.Components[1].AttemptId);
        Assert.Equal("MCT", merged.Record.NextComponent!.Code);

        // Revision 1 is below the local remote revision 3, so it is marked stale.
        var stale = FullRunRemoteHydration.Plan(Doc(Session(run, 1)), Owner, 3, DateTime.UtcNow, merged.Record);
        Assert.Equal(FullRunRemoteHydrationDisposition.StaleIncoming, stale.Disposition);
    }

    [Theory]
    [InlineData("exam", "GRE", FullRunRemoteHydrationDisposition.UpdateRequired)]
    [InlineData("writer", "someoneElse", FullRunRemoteHydrationDisposition.Refused)]
    public void SessionsThisAppCannotOwnAreNotHydrated(string key, string value, FullRunRemoteHydrationDisposition expected)
    {
        // Changing the exam gives UpdateRequired, and changing the writer gives Refused. In both
        // cases Writes is false, so nothing is stored.
        var session = Session(NewAcadRun(), 1);
        session[key] = value;
        var plan = FullRunRemoteHydration.Plan(Doc(session), Owner, 1, DateTime.UtcNow, null);
        Assert.Equal(expected, plan.Disposition);
        Assert.False(plan.Writes);
    }

    [Fact]
    public void RemoteCardTimeComesFromTheSessionUpdate()
    {
        var doc = Doc(Session(NewAcadRun(), 1));
        // The card's time comes from the session's updatedAt, which is At; converted back to UTC
        // it gives the same instant.
        var local = FullRunRemoteHydration.RemoteCardLocalTime(new FullTestSessionReadCard { Session = doc });
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), local.ToUniversalTime());
        // TryParseTimestamp rejects the same instant written without fractional seconds.
        Assert.False(FullRunRemoteHydration.TryParseTimestamp("2025-01-02T03:04:05Z", out _));
    }

    /// <summary>
    /// Starts from the Cold view. Each reply replaces the view with its Paused and EntryHidden
    /// flags and is reported as committed.
    /// </summary>
    private sealed class ConfigStore : IFullTestSessionConfigViewStore
    {
        private FullTestSessionConfigView _view = FullTestSessionConfigView.Cold;

        public FullTestSessionConfigView EffectiveConfig(FullTestSessionOwnerToken token) => _view;

        public FullTestSessionConfigCommitResult ApplyReply(FullTestSessionReply reply, FullTestSessionOwnerToken token)
        {
            _view = new FullTestSessionConfigView { HasCachedReply = true, Paused = reply.Paused, EntryHidden = reply.EntryHidden };
            return new FullTestSessionConfigCommitResult { Committed = true };
        }
    }
}

/*
 * Tests how saved simulator sessions are reconciled with the cloud. ACTSessionSync.RunAsync takes
 * the local rows, a pulled snapshot and a push delegate. It stores what only the cloud has, marks
 * shared rows pushed and uploads the rest. Alongside it are the batch-reply verdicts, the filter
 * on pulled sessions, and the gate that holds writes during a deletion.
 */
using System.Text.Json;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using Xunit;

namespace QuadeLia.Tests.Act;

/// <summary>Cloud reconciliation of saved sessions: the pass, its batch verdicts, and the gate.</summary>
public class ActSyncTests
{
    /// <summary>A finished one-item practice run as it is saved.</summary>
    internal static ACTSessionRecord Record(DateTime date, bool correct = true)
    {
        // Every record comes from the same seeded one-item practice, answered right or wrong at
        // 500 ms.
        var run = new ACTRunController(ActRunTests.Practice(1));
        run.BeginAttempt(0);
        var item = run.NextItem()!;
        run.ItemShown(0);
        run.Press(correct ? item.CorrectSide : item.CorrectSide.Opposite(), 500);
        run.EndAttempt(60_000);
        return new ACTSessionRecord(run.FinishedResult()!, date, "device");
    }

    private static ACTGatewayReply Reply(bool success, int status, string payload = "{}") =>
        new(success, status, JsonDocument.Parse(payload).RootElement.Clone());

    /// <summary>
    /// Builds a snapshot shaped like a cloud pull: an act array of each record's FirestoreData,
    /// round-tripped through JSON so the values are plain JSON elements.
    /// </summary>
    private static JsonElement Snapshot(params ACTSessionRecord[] remote) =>
        JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["act"] = remote.Select(record => record.FirestoreData()).ToList(),
        })).RootElement.Clone();

    [Fact]
    public async Task APassStoresPulledRowsMarksKnownOnesAndUploadsTheRest()
    {
        var rows = new ACTMemorySessionRows();
        var onlyLocal = Record(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var alsoRemote = Record(new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        var onlyRemote = Record(new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc));
        rows.AddLocal(onlyLocal);
        rows.AddLocal(alsoRemote);

        var pushed = new List<Dictionary<string, object?>>();
        // The final delegate returning true lets the pass proceed; with false the pass ends
        // unconfirmed and nothing is pushed.
        var confirmed = await ACTSessionSync.RunAsync(rows, Snapshot(alsoRemote, onlyRemote),
            body => { pushed.Add(body); return Task.FromResult(Reply(true, 200)); }, () => true);

        Assert.True(confirmed);
        // Only the record missing from the snapshot is sent, in one batch under the act key, with
        // its id as documentId.
        var sent = Assert.Single(pushed);
        var documents = Assert.IsAssignableFrom<IEnumerable<object?>>(sent["act"]).ToList();
        Assert.Equal(onlyLocal.Id, Assert.IsType<Dictionary<string, object?>>(Assert.Single(documents))["documentId"]);
        // The remote-only record is stored, giving three rows, all pushed, and its pass targets
        // are kept under its id.
        Assert.Equal(3, rows.Rows.Count);
        Assert.All(rows.Rows, row => Assert.True(row.IsPushed));
        Assert.Equal(new ACTPassTargets(90, 200), rows.Targets[onlyRemote.Id]);

        // A second pass has nothing left to send and stores nothing twice.
        pushed.Clear();
        Assert.True(await ACTSessionSync.RunAsync(rows, Snapshot(alsoRemote, onlyRemote),
            body => { pushed.Add(body); return Task.FromResult(Reply(true, 200)); }, () => true));
        Assert.Empty(pushed);
        Assert.Equal(3, rows.Rows.Count);
    }

    [Fact]
    public async Task AnUnconfirmedOrStaleOwnerPassLeavesRowsUnpushed()
    {
        var rows = new ACTMemorySessionRows();
        rows.AddLocal(Record(DateTime.UtcNow));

        // A 503 reply leaves the pass unconfirmed.
        Assert.False(await ACTSessionSync.RunAsync(rows, Snapshot(),
            _ => Task.FromResult(Reply(false, 503)), () => true));
        // With the owner check false the pass returns false before any push.
        Assert.False(await ACTSessionSync.RunAsync(rows, Snapshot(),
            _ => throw new InvalidOperationException("must not push"), () => false));
        // Without an ACT lane the cloud state is unknown and nothing is sent.
        Assert.True(await ACTSessionSync.RunAsync(rows, JsonDocument.Parse("{}").RootElement,
            _ => throw new InvalidOperationException("must not push"), () => true));
        // None of the three calls marks the row pushed.
        Assert.False(Assert.Single(rows.Rows).IsPushed);
    }

    [Theory]
    [InlineData(true, 200, "{}", ACTBatchVerdict.Confirmed)]
    [InlineData(true, 200, "{\"rejectedCategories\":[\"ACT\"]}", ACTBatchVerdict.Rejected)]
    [InlineData(true, 200, "{\"rejected\":[{\"category\":\"act\"}]}", ACTBatchVerdict.Rejected)]
    [InlineData(true, 200, "{\"rejectedCategories\":[\"dlt\"]}", ACTBatchVerdict.Confirmed)]
    [InlineData(true, 200, "{\"accepted\":1}", ACTBatchVerdict.Rejected)]
    [InlineData(true, 200, "{\"accepted\":2}", ACTBatchVerdict.Confirmed)]
    [InlineData(false, 400, "{}", ACTBatchVerdict.Rejected)]
    [InlineData(false, 429, "{}", ACTBatchVerdict.Stop)]
    [InlineData(false, 500, "{}", ACTBatchVerdict.Stop)]
    [InlineData(false, 0, "{}", ACTBatchVerdict.Stop)]
    public void BatchVerdicts(bool success, int status, string payload, ACTBatchVerdict expected)
    {
        // The 2 is the number sent. Accepting 1 of 2 rejects and 2 of 2 confirms. A rejected
        // category counts only when it names act, in any case. A 400 rejects, while 429, 500 and
        // status 0 stop the pass.
        Assert.Equal(expected, ACTDataRules.BatchVerdict(Reply(success, status, payload), 2));
    }

    [Fact]
    public void FreshSessionsSkipKnownIdsAndDuplicatesInOnePull()
    {
        var stored = Record(DateTime.UtcNow);
        var fresh = Record(DateTime.UtcNow);
        var forged = Record(DateTime.UtcNow);
        // A record whose TestUUID was replaced after creation is filtered out as well.
        forged.TestUUID = Guid.NewGuid().ToString("D");

        // Ids already stored locally and repeats within the same pull are skipped, so of four
        // pulled entries only fresh survives.
        var result = ACTDataRules.FreshSessions(
            new[] { new ACTStoredSession(stored.Id, stored, false) },
            new[] { stored.Copy(), fresh, fresh.Copy(), forged });

        Assert.Equal(fresh.Id, Assert.Single(result).Id);
    }

    [Theory]
    [InlineData(ACTDeletionOutcome.NotAttempted, true)]
    [InlineData(ACTDeletionOutcome.Rejected, true)]
    [InlineData(ACTDeletionOutcome.Ambiguous, false)]
    [InlineData(ACTDeletionOutcome.Deleted, false)]
    public void AFailedDeletionResumesSyncOnlyWhenTheServerKeptTheData(ACTDeletionOutcome outcome, bool resumes)
    {
        // BeginDeletion blocks writes. After a failed deletion, writes resume only for
        // NotAttempted and Rejected, and ResumesACT gives the same answer.
        var gate = new ACTSyncGate();
        gate.BeginDeletion();
        Assert.False(gate.TryBeginWrite());
        Assert.Equal(resumes, gate.FinishFailedDeletion(outcome));
        Assert.Equal(resumes, gate.TryBeginWrite());
        Assert.Equal(resumes, ACTDeletionOutcomeTracker.ResumesACT(outcome));
    }
}

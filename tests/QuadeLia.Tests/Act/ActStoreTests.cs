/*
 * Checks the simulator's on-disk stores in a temp folder per test instance. They are the SQLite
 * session and telemetry store, the cached cloud profile with its run lock and fallback, and the
 * JSON player settings with the full-run lock. Records come from the ActSyncTests and ActRunTests
 * helpers, so stored rows are real finished runs.
 */
using System.Text.Json;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using SQLite;
using Xunit;

namespace QuadeLia.Tests.Act;

/// <summary>The local stores behind the simulator: sessions and telemetry (ACTDataService), the
/// profile cache (ACTProfileStore) and the player's settings (ACTSettings), on files the test owns.</summary>
public class ActStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds one class instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadelia-act-" + Guid.NewGuid().ToString("N"));

    public ActStoreTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so cleanup never fails a test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    [Fact]
    public async Task SessionsAreSavedOnceReadBackAndMarkedPushed()
    {
        var store = new ACTDataService(PathOf("act.db3"));
        var local = ActSyncTests.Record(new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));

        // The first insert returns true. The same record again returns false and is not stored
        // twice.
        Assert.True(await store.InsertLocalSessionAsync(local));
        Assert.False(await store.InsertLocalSessionAsync(local));

        var remote = ActSyncTests.Record(new DateTime(2026, 2, 2, 0, 0, 0, DateTimeKind.Utc));
        // InsertRemoteAsync returns how many rows were newly stored, and TargetsRecorded counts
        // the pass targets kept in the side table.
        Assert.Equal(1, await store.InsertRemoteAsync(new[] { remote }));
        Assert.Equal(1, store.TargetsRecorded);
        // Known rows are not stored again; only the pin that is new to the side table counts.
        Assert.Equal(0, await store.InsertRemoteAsync(new[] { remote, local }));
        Assert.Equal(1, store.TargetsRecorded);

        var rows = await store.LoadAsync();
        // Rows come back local first, then remote, and only the remote row arrives already pushed.
        Assert.Equal(new[] { local.Id, remote.Id }, rows.Select(row => row.Key));
        Assert.Equal(new[] { false, true }, rows.Select(row => row.IsPushed));
        Assert.Equal(local.Score, rows[0].Record!.Score);
        // The targets 90 and 200 are recovered from the stored record.
        Assert.Equal(new ACTPassTargets(90, 200), rows[0].Record!.KnownTargets);
        // The level read back equals the local practice record's HighestLevel.
        Assert.Equal(local.HighestLevel, await store.LastPracticeHighestLevelAsync());

        // Marking the local id flips the only unpushed row, leaving every row pushed.
        await store.MarkPushedAsync(new[] { local.Id });
        Assert.All(await store.LoadAsync(), row => Assert.True(row.IsPushed));
    }

    [Fact]
    public async Task QueuedTelemetryIsDroppedOnceItNoLongerMatchesItsRow()
    {
        var path = PathOf("telemetry.db3");
        var store = new ACTDataService(path);
        var run = new ACTRunController(ActRunTests.Practice(2));
        run.BeginAttempt(0);
        run.NextItem();
        run.ItemShown(0);
        run.Press(ACTSide.Left, 300);
        run.EndAttempt(60_000);
        // The upload is tied to owner uid-1 and session S1, and the single press gives one event.
        var upload = new ACTTelemetryUpload(run.FinishedResult()!, "uid-1", "S1", "1.0", DateTime.UtcNow);

        await store.EnqueueTelemetryAsync(upload);
        // A freshly queued upload loads back with its uid and one event, and it fits in a single
        // chunk.
        var trusted = Assert.Single(await store.LoadTrustedTelemetryAsync());
        Assert.Equal("uid-1", trusted.Uid);
        Assert.Single(trusted.Events);
        Assert.Single(ACTTelemetry.Chunks(trusted, ACTDataRules.TelemetryCreatedAt(trusted.CreatedAt)));

        // A second raw connection rewrites the queued row's owner to uid-2, so the row no longer
        // matches the upload it holds.
        var db = new SQLiteAsyncConnection(path);
        await db.ExecuteAsync("UPDATE ACTTelemetryQueue SET OwnerUid = ? WHERE SessionId = ?", "uid-2", "S1");
        await db.CloseAsync();
        // The mismatched row is not served, and the repeat load shows it stays dropped.
        Assert.Empty(await store.LoadTrustedTelemetryAsync());
        Assert.Empty(await store.LoadTrustedTelemetryAsync());
    }

    [Fact]
    public async Task AFetchedProfileIsCachedAndServedButNotDuringARun()
    {
        // expiresAt is the clock value plus 3600, so the profile is unexpired when read.
        double now = 1_800_000_000;
        var store = new ACTProfileStore(PathOf("profile.json"), () => now);
        var reply = new ACTGatewayReply(true, 200, JsonDocument.Parse("""
            {"pointer":{"activeRevision":"r1","generation":1},
             "revision":{"id":"r1","profile":{"formatVersion":1,"schemaRev":1,"sim":"attentionControl",
               "profileId":"p1","minClientLevel":1,"expiresAt":EXPIRES,"enabled":true,
               "rolloutFraction":1,"full":{"attemptSec":120}}}}
            """.Replace("EXPIRES", (now + 3600).ToString(System.Globalization.CultureInfo.InvariantCulture))).RootElement.Clone());

        // Any object marks a run. While it is registered the refresh returns false; after EndRun
        // with the same object the refresh applies.
        var run = new object();
        store.BeginRun(run);
        Assert.False(await store.RefreshIfNeededAsync(true, () => Task.FromResult(reply)));
        store.EndRun(run);
        Assert.True(await store.RefreshIfNeededAsync(true, () => Task.FromResult(reply)));

        var profile = store.Snapshot("user");
        // The cloud profile's attemptSec of 120 becomes FullAttemptSeconds.
        Assert.Equal(120, profile.Values.FullAttemptSeconds);
        Assert.Equal(ACTProfileSource.Cloud, profile.Source);
        // A later process reads the cache back; a damaged file serves the built-in profile.
        Assert.Equal(120, new ACTProfileStore(PathOf("profile.json"), () => now).Snapshot("user").Values.FullAttemptSeconds);
        File.WriteAllText(PathOf("profile.json"), "{ not json");
        var damaged = new ACTProfileStore(PathOf("profile.json"), () => now);
        // The damaged cache makes the new store report IsUsable false.
        Assert.False(damaged.IsUsable);
        Assert.Equal(ACTEffectiveProfile.BuiltIn, damaged.Snapshot("user"));
    }

    [Fact]
    public void SettingsAreRememberedButNotWhileAFullRunHoldsThem()
    {
        var path = PathOf("act_settings.json");
        var settings = new ACTSettings(path);
        Assert.Equal(ACTItemTypesSetting.Mixed, settings.ItemTypes);
        settings.SetItemTypes(ACTItemTypesSetting.Colors);
        settings.SetShowHints(false);
        // A practice time of 100 reads back as 90, not as given.
        settings.SetPracticeTimeSeconds(100, null);

        // A second instance on the same path reads back what the setters wrote.
        var reread = new ACTSettings(path);
        Assert.Equal(ACTItemTypesSetting.Colors, reread.ItemTypes);
        Assert.False(reread.ShowHints);
        Assert.Equal(90, reread.PracticeTimeSeconds(null));

        // Under the full-run lock the mode reads Full and SetItemTypes has no lasting effect.
        // Clearing the lock restores Practice and the earlier Colors choice.
        reread.ApplyFullRunLock();
        reread.SetItemTypes(ACTItemTypesSetting.Arrows);
        Assert.Equal(ACTMode.Full, reread.Mode);
        reread.ClearFullRunLock();
        Assert.Equal(ACTMode.Practice, reread.Mode);
        Assert.Equal(ACTItemTypesSetting.Colors, reread.ItemTypes);
    }
}

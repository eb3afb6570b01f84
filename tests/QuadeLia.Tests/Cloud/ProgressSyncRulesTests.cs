/*
 * Drives ProgressSyncManager through fake dependencies that record each call in a steps list, so
 * the tests can check call order. On sign-in the cloud snapshot is fetched and merged, then local
 * categories are pushed, and the push reply decides which categories stay pending. A previous
 * owner's local data is wiped first, and a deleted account's wipe notifies the progress screens.
 * HeldScheduler keeps timers and retry delays from ever firing, so the only work done is what
 * OnSignInAsync awaits.
 */
using System.Text.Json;
using QuadeLia.Services;
using Xunit;
using Gateway = QuadeLia.Services.WindowsFunctionsGatewayService.GatewayResponse;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// Progress sync after sign-in (ProgressSyncManager through ProgressSyncDependencies): the cloud
/// snapshot is merged before anything is pushed, and only categories the server acknowledges
/// leave the pending queue.
/// </summary>
public class ProgressSyncRulesTests
{
    private static readonly string[] AllCategories = { "syllabus", "academicTests", "dlt", "ti", "rc", "uav", "act" };

    [Fact]
    public async Task FirstSyncMergesTheCloudSnapshotBeforePushingEveryCategory()
    {
        var steps = new List<string>();
        var (manager, deps) = Create(Gateway.Success(200, Json("{}")), steps);

        Assert.True(await manager.OnSignInAsync("uid-a", deps.Sessions.Capture()));

        // The merge receives exactly the payload the fake fetch returned, and the push is recorded
        // only after it.
        Assert.Equal(new[] { "fetch", "merge:{\"syllabus\":[]}", "push:academicTests,dlt,rc,syllabus,ti,uav" }, steps);
        Assert.Empty(manager.PendingForDiagnostics);
        Assert.Equal("uid-a", manager.LocalOwnerUid);
    }

    [Theory]
    [InlineData("{\"rejectedCategories\":[\"dlt\"]}", "dlt")]
    [InlineData("{\"rejected\":[{\"category\":\"TI\"},{\"category\":\" \"}]}", "ti")]
    [InlineData(null, "academicTests,act,dlt,rc,syllabus,ti,uav")]
    public async Task OnlyAcknowledgedCategoriesLeaveThePendingQueue(string? reply, string stillPending)
    {
        var (manager, deps) = Create(reply == null ? Gateway.Fail(503, "unavailable") : Gateway.Success(200, Json(reply)), new());

        await manager.OnSignInAsync("uid-a", deps.Sessions.Capture());

        // Cases: rejectedCategories keeps "dlt" pending, and a rejected list of objects keeps "TI"
        // as "ti" while ignoring the blank entry. A failed 503 push keeps all seven categories.
        // The ordinal sort makes the joined string comparable.
        Assert.Equal(stillPending, string.Join(",", manager.PendingForDiagnostics.OrderBy(c => c, StringComparer.Ordinal)));
    }

    [Fact]
    public async Task AnotherAccountsLocalProgressIsWipedAndReplacedByTheCloud()
    {
        var steps = new List<string>();
        var (manager, deps) = Create(Gateway.Success(200, Json("{}")), steps);
        // A stored owner uid that differs from the user signing in makes the manager wipe local
        // progress before it fetches.
        deps.Settings["progressLocalOwnerUid"] = "uid-b";
        deps.ClearLocal = () => { steps.Add("wipe"); return Task.FromResult(true); };

        Assert.True(await manager.OnSignInAsync("uid-a", deps.Sessions.Capture()));

        Assert.Equal(new[] { "wipe", "fetch", "merge:{\"syllabus\":[]}" }, steps.Take(3));
        Assert.Equal("uid-a", manager.LocalOwnerUid);
    }

    [Fact]
    public async Task DeletedAccountsWipeRefreshesTheProgressScreens()
    {
        var (manager, deps) = Create(Gateway.Success(200, Json("{}")), new());
        var notified = 0;
        deps.Notify = () => notified++;

        Assert.True(await manager.ClearLocalProgressForDeletedAccountAsync("uid-a"));

        Assert.Equal(1, notified);
    }

    private static (ProgressSyncManager, ProgressSyncDependencies) Create(Gateway pushReply, List<string> steps)
    {
        // Every dependency is a local fake, so the sign-in path needs no network; the session user
        // is "uid-a", matching the uid the tests sign in with.
        var deps = new ProgressSyncDependencies { Scheduler = new HeldScheduler() };
        deps.Sessions.SetUser("uid-a");
        deps.Fetch = (_, _) => { steps.Add("fetch"); return Task.FromResult(Gateway.Success(200, Json("{\"syllabus\":[]}"))); };
        deps.Merge = payload => { steps.Add("merge:" + payload.GetRawText()); return Task.CompletedTask; };
        deps.Push = (_, categories) =>
        {
            steps.Add("push:" + string.Join(",", categories.Keys.OrderBy(c => c, StringComparer.Ordinal)));
            return Task.FromResult(pushReply);
        };
        return (new ProgressSyncManager(deps), deps);
    }

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>Holds timers and retry delays, so no background pass runs after the test.</summary>
    private sealed class HeldScheduler : SessionWorkScheduler
    {
        /// <summary>
        /// The returned task never completes, so anything awaiting this delay never resumes.
        /// </summary>
        internal override Task Delay(TimeSpan delay) => new TaskCompletionSource().Task;

        /// <summary>
        /// The callback is never invoked; the returned disposable only stands in for the timer
        /// handle.
        /// </summary>
        internal override IDisposable StartTimer(Func<Task> callback, TimeSpan dueTime, TimeSpan period) =>
            new CancellationTokenSource();
    }
}

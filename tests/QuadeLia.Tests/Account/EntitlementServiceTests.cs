/*
 * Checks how EntitlementService turns the gateway's account-status reply for the tracked session
 * into full access, lesson locks and persisted flags. Each test builds the service through Create
 * with a fetch that counts its calls and a scheduler whose timer never fires by itself. It then
 * changes the session or the clock between refreshes and reads the results back.
 */
using System.Text.Json;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// Full access as the lesson, test, simulator and coaching screens read it
/// (EntitlementService.HasFullAccess / IsLessonLocked), resolved from the gateway's account
/// status for the signed-in session.
/// </summary>
public class EntitlementServiceTests
{
    /// <summary>
    /// StartTimer only stores the callback, so no periodic refresh runs during a test. It returns a
    /// new CancellationTokenSource as the IDisposable the caller expects.
    /// </summary>
    private sealed class ManualScheduler : SessionWorkScheduler
    {
        public Func<Task>? TimerCallback;
        internal override IDisposable StartTimer(Func<Task> callback, TimeSpan dueTime, TimeSpan period)
        {
            TimerCallback = callback;
            return new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Wraps JSON text as a successful 200 gateway reply. Clone detaches the root element so it
    /// stays usable without the parsed document.
    /// </summary>
    private static WindowsFunctionsGatewayService.GatewayResponse Reply(string json) =>
        WindowsFunctionsGatewayService.GatewayResponse.Success(200, JsonDocument.Parse(json).RootElement.Clone());

    /// <summary>
    /// The fetch wrapper counts calls, and the list records each persisted access value in order.
    /// The returned Fetches delegate reads the live count, not a value taken at creation.
    /// </summary>
    private static (EntitlementService Service, List<bool> Persisted, Func<int> Fetches) Create(
        AccountSessionTracker sessions,
        Func<AccountSessionTracker.Snapshot, Task<WindowsFunctionsGatewayService.GatewayResponse>> fetch,
        Func<DateTime>? now = null)
    {
        var persisted = new List<bool>();
        var fetches = 0;
        var service = new EntitlementService(sessions, s => { fetches++; return fetch(s); }, persisted.Add,
            new ManualScheduler(), now, () => true, (_, _) => { });
        return (service, persisted, () => fetches);
    }

    [Fact]
    public async Task PaidAccountUnlocksEveryLessonAndFreeAccountOnlyTheFreeOnes()
    {
        var sessions = new AccountSessionTracker();
        sessions.BeginUser("uid-1", () => { });
        var paid = true;
        // The paid reply nests the flag under subscription and the free one puts it at the root.
        // paid is read when the fetch runs, so flipping it later changes the next reply.
        var (service, persisted, _) = Create(sessions, _ => Task.FromResult(Reply(
            paid ? "{\"subscription\":{\"hasFullAccess\":true}}" : "{\"hasFullAccess\":false}")));

        // Before any refresh the service reports no full access, so this lesson id is locked.
        Assert.False(service.HasFullAccess);
        Assert.True(service.IsLessonLocked("some-paid-lesson"));

        await service.RefreshEntitlementAsync();
        Assert.True(service.HasFullAccess);
        Assert.False(service.IsLessonLocked("some-paid-lesson"));

        paid = false;
        sessions.BeginUser("uid-1", () => { });
        await service.RefreshEntitlementAsync();
        Assert.False(service.HasFullAccess);
        Assert.True(service.IsLessonLocked("some-paid-lesson"));
        // Each resolved refresh persists its value once and in order: true from the first read,
        // false from the second.
        Assert.Equal(new[] { true, false }, persisted);
    }

    [Fact]
    public async Task SignedOutOrAnonymousSessionHasFreeAccessWithoutAGatewayRead()
    {
        var sessions = new AccountSessionTracker();
        var (service, _, fetches) = Create(sessions, _ => Task.FromResult(Reply("{\"hasFullAccess\":true}")));

        // With no user begun, the refresh resolves to free access without calling the fetch, so
        // the counter stays at zero.
        await service.RefreshEntitlementAsync();

        Assert.False(service.HasFullAccess);
        Assert.True(service.IsEntitlementResolved);
        Assert.Equal(0, fetches());
    }

    [Fact]
    public async Task ReplyForAnAccountThatChangedMidReadIsDropped()
    {
        var sessions = new AccountSessionTracker();
        sessions.BeginUser("uid-1", () => { });
        var (service, persisted, _) = Create(sessions, _ =>
        {
            // The fetch switches the tracker to another user, so the session the read was made for
            // is no longer current when the reply arrives. The reply is discarded: access stays
            // false and nothing is persisted.
            sessions.BeginUser("uid-2", () => { });
            return Task.FromResult(Reply("{\"hasFullAccess\":true}"));
        });

        await service.RefreshEntitlementAsync();

        Assert.False(service.HasFullAccess);
        Assert.Empty(persisted);
    }

    [Fact]
    public async Task ResumeRereadsOnlyOnceTheLastConfirmationIsStale()
    {
        var sessions = new AccountSessionTracker();
        sessions.BeginUser("uid-1", () => { });
        // The clock is a captured local that the test moves forward; the service reads it through
        // the now delegate.
        var now = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var (service, _, fetches) = Create(sessions, _ => Task.FromResult(Reply("{\"hasFullAccess\":true}")), () => now);

        await service.RefreshEntitlementAsync();
        now = now.AddMinutes(1);
        // One minute after a confirmed read still counts as fresh, so no fetch runs. An hour later
        // the read is stale and the fetch runs a second time.
        await service.RefreshEntitlementIfStaleAsync();
        Assert.Equal(1, fetches());

        now = now.AddHours(1);
        await service.RefreshEntitlementIfStaleAsync();
        Assert.Equal(2, fetches());
    }
}

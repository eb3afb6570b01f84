/*
 * Drives FullRunHost over a real run-record database in a temp folder. The tests start an academic
 * run, begin and complete each leg in order, and resume a left run from a new host. The static
 * SessionSource is swapped to return the mutable _owner with generation 1 and restored in Dispose,
 * so a test can change the signed-in owner partway through.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;
using static QuadeLia.Tests.FullRun.FullRunTestData;

namespace QuadeLia.Tests.FullRun;

public class FullRunHostTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fullrun-host-").FullName;
    /// <summary>
    /// Holds the original source so Dispose can restore it for other tests.
    /// </summary>
    private readonly Func<(string? Uid, long Generation)> _session = FullRunHost.SessionSource;
    private string _owner = Owner;

    public FullRunHostTests() => FullRunHost.SessionSource = () => (_owner, 1);

    public void Dispose()
    {
        FullRunHost.SessionSource = _session;
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task StartedRunCompletesItsLegsInOrderAndTurnsAwayAStaleAttempt()
    {
        var host = Host();
        var run = await host.StartAsync(FullRunKind.AcademicASTB, "acad", FullRunRecord.NewUpperUuid());

        var codes = run.Components.Select(c => c.Code).ToList();
        FullRunActiveLeg? leg = null;
        foreach (var code in codes)
        {
            leg = await host.BeginLegAsync(code, run.RunId);
            // Each leg, begun in plan order under the run's id, completes with an Applied outcome.
            Assert.Equal(FullRunCompletionOutcome.Applied, await Complete(host, run.RunId, leg!));
        }

        // Completing the last leg's attempt a second time is turned away as WrongAttempt.
        Assert.Equal(FullRunCompletionOutcome.WrongAttempt, await Complete(host, run.RunId, leg!));
        var stored = await host.Store.LoadAsync(Owner, run.RunId);
        Assert.Equal("completed", stored!.Status);
        Assert.All(stored.Components, c => Assert.True(c.IsCompleted));
        // The stored record keeps one more pending op than there are legs.
        Assert.Equal(codes.Count + 1, stored.PendingOps.Count);
    }

    [Fact]
    public async Task ALeftRunResumesAfterARestartAtTheSameLegOnlyForItsOwner()
    {
        var first = Host();
        var run = await first.StartAsync(FullRunKind.AcademicASTB, "acad", FullRunRecord.NewUpperUuid());
        var code0 = run.Components[0].Code;
        var code1 = run.Components[1].Code;
        await Complete(first, run.RunId, (await first.BeginLegAsync(code0))!);
        var left = await first.BeginLegAsync(code1);
        await first.LeaveLegAsync();

        var restarted = Host();
        // Under a different owner the same run id resumes to null; switching back to Owner then
        // finds it.
        _owner = "owner-2";
        Assert.Null(await restarted.ResumeAsync(run.RunId));
        _owner = Owner;
        var resumed = await restarted.ResumeAsync(run.RunId);

        Assert.NotNull(resumed);
        // The resumed run has no active leg even though leg 1 was left open. Beginning that leg
        // again returns the attempt id it had before the restart.
        Assert.Null(resumed!.ActiveLeg);
        Assert.True(resumed.Components[0].IsCompleted);
        Assert.False(resumed.Components[1].IsCompleted);
        Assert.Equal(left!.AttemptId, (await restarted.BeginLegAsync(code1))!.AttemptId);
    }

    private FullRunHost Host() => new(new FullRunRecordStore(Path.Combine(_folder, "runs.db3")))
    {
        // AttemptIsStored always answers false.
        AttemptIsStored = (_, _) => Task.FromResult(false),
    };

    /// <summary>
    /// Completes a leg with its own code and attempt id, the winner ref built from them, and empty
    /// JSON objects for both payloads.
    /// </summary>
    private static Task<FullRunCompletionOutcome> Complete(FullRunHost host, string runId, FullRunActiveLeg leg)
        => host.CompleteAsync(runId, leg.Code, leg.AttemptId, WinnerRef(leg.Code, runId, leg.AttemptId), "{}", "{}");
}

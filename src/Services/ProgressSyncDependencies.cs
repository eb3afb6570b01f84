/*
 * Bundles the hooks and helpers that progress sync calls, each settable so the work can be swapped
 * out. Fetch, Push and DrainRunOutboxBeforeSignOut start null with no default. Every other hook
 * has a harmless default: empty lists and sets, false for pending-work checks, true for clears and
 * zero deleted records.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

namespace QuadeLia.Services;

internal sealed class ProgressSyncDependencies
{
    internal Func<AccountSessionTracker.Snapshot, bool, Task<WindowsFunctionsGatewayService.GatewayResponse>>? Fetch { get; set; }
    internal Func<AccountSessionTracker.Snapshot, Dictionary<string, object>, Task<WindowsFunctionsGatewayService.GatewayResponse>>? Push { get; set; }
    internal Func<AccountSessionTracker.Snapshot, Task<bool>>? DrainRunOutboxBeforeSignOut { get; set; }

    internal AccountSessionTracker Sessions { get; } = new();
    /// <summary>
    /// The default false reports a non-anonymous user.
    /// </summary>
    internal Func<bool> IsAnonymous { get; set; } = () => false;
    internal SessionWorkScheduler Scheduler { get; set; } = new();

    internal Dictionary<string, string> Settings { get; } = [];
    internal Func<string, Task<List<Dictionary<string, object>>>> Build { get; set; } =
        _ => Task.FromResult(new List<Dictionary<string, object>>());
    internal Func<System.Text.Json.JsonElement, Task> Merge { get; set; } =
        _ => Task.CompletedTask;
    internal Action Notify { get; set; } = () => { };
    /// <summary>
    /// Both clear hooks default to reporting success, so callers see true even though nothing is
    /// cleared.
    /// </summary>
    internal Func<Task<bool>> ClearLocal { get; set; } = () => Task.FromResult(true);
    internal Func<Task<bool>> ClearLocalForDeletedAccount { get; set; } = () => Task.FromResult(true);
    internal IACTSessionRows ACTRows { get; set; } = new ACTMemorySessionRows();

    /// <summary>
    /// The default set compares ids case-insensitively, so "Run1" and "run1" count once; a
    /// replacement must choose its own comparer.
    /// </summary>
    internal Func<Task<HashSet<string>>> RunMemberIds { get; set; } =
        () => Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    internal Func<Task<bool>> HasUnresolvedActLeg { get; set; } = () => Task.FromResult(false);
    /// <summary>
    /// The default null reports no start time.
    /// </summary>
    internal Func<DateTime?> LiveActLegStartedUtc { get; set; } = () => null;
    internal Func<Task<bool>> HasUnconvertedV1RunRows { get; set; } = () => Task.FromResult(false);
    internal Func<string, Task<bool>> HasUnacknowledgedRunWork { get; set; } =
        _ => Task.FromResult(false);
    /// <summary>
    /// The default returns 0 for any owner and deletes nothing.
    /// </summary>
    internal Func<string, Task<int>> DeleteRunRecordsForOwner { get; set; } =
        _ => Task.FromResult(0);

}

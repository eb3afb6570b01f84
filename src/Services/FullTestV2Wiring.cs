/*
 * Starts the full-test session runtime once and forwards app lifecycle events to it, and also
 * reports whether a locked simulator leg of a full test is running. Start resolves the cloud
 * route, checks the app version, activates the runtime with app adapters and subscribes to run
 * commits. The forwarders do nothing while no runtime is current.
 */
using System;
using QuadeLia.Models;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;

namespace QuadeLia.Services;

internal static class FullTestSessionRuntimeHost
{
    private static bool _started;

    public static FullTestSessionRuntime? Runtime => FullTestSessionRuntime.Current;

    public static FullTestSessionRuntime? Start()
    {
        // _started is set before the route and version checks, so a first call that returns null
        // is final and later calls just return Current.
        if (_started) return FullTestSessionRuntime.Current;
        _started = true;
        FullTestCloudRoute route = ResolveRoute();
        if (route == FullTestCloudRoute.Disabled) return null;
        string version = AppVersionService.Instance.GetCurrentAppVersion()
                         ?? string.Empty;
        if (!FullTestCloudRoutePolicy.IsRealAppVersion(version)) return null;
        var activation = new FullTestSessionRuntimeActivation
        {
            Route = route,
            Endpoint = new Uri("https://functions.fulltest.example/fullTestSessionSync", UriKind.Absolute),
            ProjectId = "YOUR_PROJECT_ID",
            Region = "us-central1"
        };
        AuthService auth = AuthService.Instance;
        var reader = new FullTestSessionReaderSeam();
        FullTestSessionRuntime? created = FullTestSessionRuntime.Activate(
            new FullTestSessionAppAuth(auth, auth.Sessions),
            new FullTestSessionRecordStoreAdapter(FullRunRecordStore.Shared),
            new FullTestSessionAppConfigStore(),
            reader,
            activation,
            version,
            DeviceManagementService.Instance.CurrentDeviceId ?? string.Empty);
        // Removing the handler before adding it keeps a single OnRunCommitted subscription.
        FullRunHost.DurableCloudMutationCommitted -= OnRunCommitted;
        FullRunHost.DurableCloudMutationCommitted += OnRunCommitted;
        return created;
    }

    public static void OnAuthStateChanged() =>
        FullTestSessionRuntime.Current?.OnAuthStateChanged();

    public static void OnForeground() => FullTestSessionRuntime.Current?.OnForeground();

    public static void OnNetworkReturn() =>
        FullTestSessionRuntime.Current?.OnNetworkReturn();

    public static void OnRunSaved(string runId) =>
        FullTestSessionRuntime.Current?.OnDurableMutationCommitted(runId);

    /// <summary>
    /// Exceptions from the runtime are swallowed here so they do not propagate into whatever raised
    /// the commit event; OnRunSaved has no such guard.
    /// </summary>
    private static void OnRunCommitted(string runId)
    {
        try
        {
            FullTestSessionRuntime.Current?.OnDurableMutationCommitted(runId);
        }
        catch (Exception ex)
        {
            _ = ex;
        }
    }

    /// <summary>
    /// The emulator and off-switch inputs are all fixed to false, so the route depends only on what
    /// FullTestCloudRoutePolicy.Decide returns for those values.
    /// </summary>
    private static FullTestCloudRoute ResolveRoute()
    {
        return FullTestCloudRoutePolicy.Decide(
            emulatorRequested: false,
            emulatorValid: false,
            offSwitch: false);
    }
}

public static class FullTestV2RunLeg
{
    /// <summary>
    /// True only while a full ASTB run using the run host is active and some simulator still
    /// carries a lock that FullRunSimulatorLocks.Apply sets: a SuppressSave flag or ACT's
    /// FullRunLocked.
    /// </summary>
    public static bool IsLockedFullTestLegActive()
    {
        FullASTBManager run = FullASTBManager.Instance;
        if (!run.IsFullASTBActive || !FullTestV2ExitCopy.UsesFullTestRunHost(run.PresetKey))
            return false;
        return UAVSettings.Instance.SuppressSave
               || TISettings.Instance.SuppressSave
               || DLTSettings.Instance.SuppressSave
               || RCSettings.Instance.SuppressSave
               || ACTSettings.Shared.FullRunLocked;
    }
}

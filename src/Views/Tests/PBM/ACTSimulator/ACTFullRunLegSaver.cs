/*
 * Saves a finished Full-mode ACT leg to the local database under the full run's locked save, then
 * reports the outcome to analytics and the full-run context. It first gives up if the launch is no
 * longer current or the profile does not match the frozen snapshot. In that case it cancels
 * analytics and reports an empty, failed completion. Inside the lock it builds a record keyed by
 * the attempt id and inserts it. Only when both the sync manager's save and the insert succeed
 * does it mark the session stored and capture the id. The session is ended on every path after the
 * lock. Telemetry is queued whenever a record was built.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator;

/// <summary>
/// Persists a completed ACT leg inside the same attempt-stripe lock, capture, and progress contract as legacy PBM.
/// </summary>
internal static class ACTFullRunLegSaver
{
    internal static async Task SaveAndReportFullRunAsync(
        ACTRunSession session,
        ACTRunResult result,
        SimulatorAnalyticsRun analytics,
        FullRunSimulatorContext fullRun)
    {
        var launch = fullRun?.LaunchToken;
        // A missing or stale launch token means this leg no longer belongs to the active launch,
        // so nothing is written.
        if (!FullRunHost.Shared.IsCurrentActLaunch(launch))
        {
            analytics?.Cancel();
            fullRun?.ReportCompleted(string.Empty, false);
            return;
        }

        // Only Full mode is saved here, and a frozen snapshot, when present, must match the
        // session profile's identity.
        if (session.Config.Mode != ACTMode.Full
            || (launch.FrozenActSnapshot != null
                && !QuadeLia.Services.FullTestSession.FrozenActRunProfile.IdentityMatches(session.Config.Profile, launch.FrozenActSnapshot)))
        {
            analytics?.Cancel();
            fullRun?.ReportCompleted(string.Empty, false);
            return;
        }

        ACTSessionRecord? record = null;
        try
        {
            await FullRunHost.Shared.SaveLockedActAsync(launch, async () =>
            {
                record = new ACTSessionRecord(result, DateTime.UtcNow, UserDocumentService.Instance.GetOrCreateInstallDeviceId())
                {
                    DocumentId = launch!.AttemptId,
                    TestUUID = launch.AttemptId
                };

                var stored = false;
                var saved = await ProgressSyncManager.Instance.RunACTLocalSaveAsync(async () =>
                {
                    // Rechecked inside the save because ownership or the launch can change while
                    // waiting. Returning leaves stored false.
                    if (!session.IsOwnerCurrent || !FullRunHost.Shared.IsCurrentActLaunch(launch))
                        return;

                    var ok = await new ACTDataService().InsertLocalSessionAsync(record);
                    if (!ok)
                    {
                        // A failed insert still counts as stored when the database already holds a
                        // record with this id.
                        ok = await FullRunRecordStore.HasStoredAttemptAsync(ACTDataService.DefaultDatabasePath, "ACT", record.Id);
                    }

                    stored = ok;
                });

                if (saved && stored)
                {
                    session.MarkStoredOnDevice();
                    await FullRunHost.Shared.CaptureSavedActAsync(launch!, record.Id);
                    ProgressSyncManager.Instance.RecordSimulatorSavedAsync("act", record.Id);
                }
            });
        }
        catch (Exception)
        {
            // Analytics and fullRun completion below still run on the fail path.
        }
        finally
        {
            // Runs whether the save succeeded, failed or threw.
            session.End();
        }

        if (record != null)
        {
            try
            {
                await ACTTelemetryService.Instance.QueueAsync(result, record.Id, session);
            }
            catch (Exception)
            {
                // local save remains authoritative.
            }
        }

        // Success is read from the session flag, which only MarkStoredOnDevice sets. A throw after
        // that call still reports saved.
        var saved = session.StoredOnDevice;
        if (saved)
        {
            analytics?.CompleteACT(result);
            App.NotifyUserProgressDataChanged();
        }
        else
        {
            analytics?.Cancel();
        }

        fullRun?.ReportCompleted(record?.Id ?? string.Empty, saved);
    }
}

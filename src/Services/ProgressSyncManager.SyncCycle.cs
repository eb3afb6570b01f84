/*
 * Runs the progress sync cycle between local storage and the cloud gateway. A debounced or retry
 * run reaches SyncNowAsync, which works under _syncLock. It fetches the remote snapshot and pulls
 * cloud progress into local storage on the first sync of a session or when a remote change was
 * flagged. It then uploads pending categories, pushes them as one batch, and syncs ACT sessions.
 * Pending categories carry increasing revision numbers under _pendingLock, so an acknowledgement
 * clears a category only if no newer save happened during the push. A metadata poll timer watches
 * the remote lastSyncAt and flags a pull when it advances, and after each await the captured
 * session is checked again so work for a switched account is dropped.
 */
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Services;
using QuadeLia.Views.Tests.PBM.RCSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;


namespace QuadeLia.Services
{
    public sealed partial class ProgressSyncManager
    {
        /// <summary>
        /// Checks the session, CanSyncNow and the cooldown twice: once before waiting on _syncLock
        /// so a stale call does not queue behind a running sync, and again inside the lock because
        /// sign-out or an account switch can happen while waiting. bypassCooldown skips only the
        /// cooldown check, not the session or auth checks.
        /// </summary>
        private async Task SyncNowAsync(AccountSessionTracker.Snapshot session, bool bypassCooldown = false)
        {
            // Captured before any await and passed to SyncACTSessionsAsync, so that call receives
            // the ACT gate generation from the start of this cycle rather than a value read after
            // the network round trips.
            var actGeneration = _actGate.Generation;
            if (!Sessions.IsCurrent(session)) return;
            if (!CanSyncNow())
            {
                return;
            }

            if (!bypassCooldown && ShouldSkipSyncNowByCooldown())
            {
                return;
            }

            // Declared outside the try so the catch block can tell whether the remote-pull flag
            // consumed below still has to be put back.
            var remotePullRequested = false;
            await _syncLock.WaitAsync();
            try
            {
                if (!Sessions.IsCurrent(session)) return;
                if (!CanSyncNow()) return;

                // Stamped before the fetch, so the cooldown is measured from the start of this
                // attempt even when the fetch or a later step fails.
                _lastSyncStartedAtUtc = DateTime.UtcNow;
                // The flag is taken and cleared here. Every exit that has not yet done the pull
                // must restore it, which is why the fetch-failure branch and the catch both call
                // RestoreRemotePullRequest.
                remotePullRequested = ConsumeRemotePullRequestFlag(session);
                var snapshotResponse = await FetchSnapshotAsync(session);
                if (!Sessions.IsCurrent(session)) return;
                // On fetch failure the flag is restored and the local copy reset so the catch
                // cannot restore it a second time. A gateway retry is queued only if there is
                // still work: pending uploads, no pull yet for this session, or a restored pull
                // request. Otherwise the cycle ends quietly.
                if (!snapshotResponse.IsSuccess)
                {
                    RestoreRemotePullRequest(session, remotePullRequested);
                    remotePullRequested = false;
                    if (SnapshotPendingCategories().Count > 0
                        || !_hasPulledRemoteForCurrentSession
                        || _remotePullRequested)
                    {
                        QueueGatewayUnavailableRetry(session);
                    }
                    return;
                }

                var snapshotPayload = snapshotResponse.Payload;
                var pulledThisSync = false;
                // The first successful cycle of each session pulls cloud progress before anything
                // is uploaded, so local data is merged with the remote state before it can
                // overwrite it.
                if (!_hasPulledRemoteForCurrentSession)
                {
                    await PullCloudProgressIntoLocalAsync(session, snapshotPayload);
                    if (!Sessions.IsCurrent(session)) return;
                    pulledThisSync = true;
                    // The pulled flag is set through ApplyIfCurrent, so a session switch between
                    // the pull and this line cannot mark the new session as already pulled.
                    if (!Sessions.ApplyIfCurrent(session, () => _hasPulledRemoteForCurrentSession = true)) return;
                    NotifyProgress(session);
                    if (!Sessions.IsCurrent(session)) return;
                }

                // A requested remote pull reuses the snapshot payload fetched above instead of
                // calling the gateway again. The local flag is cleared once the pull finishes, so
                // a later exception does not restore it.
                if (remotePullRequested)
                {
                    await PullCloudProgressIntoLocalAsync(session, snapshotPayload);
                    if (!Sessions.IsCurrent(session)) return;
                    pulledThisSync = true;
                    remotePullRequested = false;
                    NotifyProgress(session);
                    if (!Sessions.IsCurrent(session)) return;
                }

                // Runs before the upload step, which holds back the academic-tests and UAV
                // categories while HoldsUnclassifiedTestRowsAsync still reports unclassified rows
                // for them.
                await ClassifyLegacyTestRowOriginsAsync(session, snapshotPayload);
                if (!Sessions.IsCurrent(session)) return;

                // Runs only when this cycle pulled, and before UploadPendingCategoriesAsync takes
                // its snapshot of the pending set.
                if (pulledThisSync)
                {
                    MarkSavesDuringMergePendingForUnqueuedCategories();
                }

                // ACT sessions sync only when the upload step returns true. False means the
                // session changed mid-way or the batch push failed, and in that case a retry has
                // already been queued.
                if (!await UploadPendingCategoriesAsync(session)) return;
                await SyncACTSessionsAsync(session, actGeneration, snapshotPayload);
            }
            catch (Exception ex)
            {
                // A pull requested for this cycle that did not complete is put back, so the next
                // cycle still performs it.
                if (remotePullRequested)
                {
                    RestoreRemotePullRequest(session, true);
                }

                // Exceptions are reported to ErrorReportingService only when _dependencies is
                // null. In every case they end the cycle without rethrowing.
                if (_dependencies == null)
                {
                    ErrorReportingService.Instance.ReportNetworkOperationFailure(
                        ex,
                        "ProgressSyncManager.SyncNowAsync",
                        metadata: null);
                }
            }
            finally
            {
                // Releasing in finally covers every early return inside the try, including the
                // session-check returns.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Uploads each pending non-ACT category, sends the built payloads in one push, and clears
        /// only what the server acknowledged at the exact revision that was sent. Returns false if
        /// the session changed mid-way or the push failed. Returns true otherwise, including when
        /// nothing was pending.
        /// </summary>
        private async Task<bool> UploadPendingCategoriesAsync(AccountSessionTracker.Snapshot session)
        {
            // Until the one-time local migration is complete, an empty pending set is treated as
            // everything pending, so the first sync backfills all local data.
            if (!IsLocalMigrationCompleted() && SnapshotPendingCategories().Count == 0)
            {
                MarkAllCategoriesPending();
            }

            Dictionary<string, long> pendingRevisions;
            // Takes a snapshot of the categories and their revisions under the lock, leaving out
            // ACT, which SyncACTSessionsAsync handles. A category with no recorded revision maps
            // to 0. Example: {syllabus:5, dlt:7} is sent; a save during the upload bumps dlt to 8;
            // the commit then sees 8≠7 and keeps dlt pending.
            lock (_pendingLock)
            {
                pendingRevisions = _pendingCategories
                    .Where(category => !string.Equals(category, CATEGORY_ACT, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(category => category, category =>
                        _pendingRevisions.TryGetValue(category, out var revision) ? revision : 0,
                        StringComparer.OrdinalIgnoreCase);
            }

            var pending = new HashSet<string>(
                pendingRevisions.Keys,
                StringComparer.OrdinalIgnoreCase);

            if (pending.Count == 0)
            {
                return true;
            }

            var successfullyUploadedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acknowledgedUploadedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each upload lambda stores its payload only when it completes, so a category whose
            // upload throws never reaches the push.
            var outboundCategories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Categories upload one at a time in a fixed order. After each one, a session check
            // ends the run with false before any push or acknowledgement happens.
            if (pending.Contains(CATEGORY_SYLLABUS))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_SYLLABUS,
                    async () => outboundCategories[CATEGORY_SYLLABUS] = await UploadSyllabusAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            // Academic tests are skipped, and so stay pending, while they hold unclassified test
            // rows. The same gate applies to UAV below.
            if (pending.Contains(CATEGORY_ACADEMIC_TESTS)
                && !await HoldsUnclassifiedTestRowsAsync(CATEGORY_ACADEMIC_TESTS))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_ACADEMIC_TESTS,
                    async () => outboundCategories[CATEGORY_ACADEMIC_TESTS] = await UploadAcademicTestsAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            if (pending.Contains(CATEGORY_DLT))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_DLT,
                    async () => outboundCategories[CATEGORY_DLT] = await UploadDLTAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            if (pending.Contains(CATEGORY_TI))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_TI,
                    async () => outboundCategories[CATEGORY_TI] = await UploadTIAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            if (pending.Contains(CATEGORY_RC))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_RC,
                    async () => outboundCategories[CATEGORY_RC] = await UploadRCAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            if (pending.Contains(CATEGORY_UAV)
                && !await HoldsUnclassifiedTestRowsAsync(CATEGORY_UAV))
            {
                await UploadCategorySafelyAsync(
                    CATEGORY_UAV,
                    async () => outboundCategories[CATEGORY_UAV] = await UploadUAVAsync(),
                    successfullyUploadedCategories);
                if (!Sessions.IsCurrent(session)) return false;
            }

            // The push runs only if at least one category produced a payload. If every upload
            // failed, the acknowledged set stays empty and nothing is cleared below.
            if (successfullyUploadedCategories.Count > 0)
            {
                // The attempted categories are written to settings before the push. On success
                // they are overwritten with the acknowledged subset.
                RecordPushAttempt(successfullyUploadedCategories);
                var pushResponse = await PushSnapshotAsync(session, outboundCategories);
                if (!Sessions.IsCurrent(session)) return false;
                // A failed push records its status and error, queues a gateway retry, and returns
                // before the commit, so every category stays pending at its current revision.
                if (!pushResponse.IsSuccess)
                {
                    RecordPushFailure(pushResponse.StatusCode, pushResponse.ErrorMessage);
                    QueueGatewayUnavailableRetry(session);
                    return false;
                }

                // Acknowledged means attempted minus anything the response lists as rejected.
                // Rejected categories stay pending.
                acknowledgedUploadedCategories = BuildAcknowledgedCategorySet(
                    successfullyUploadedCategories,
                    pushResponse.Payload);
                Sessions.ApplyIfCurrent(session, () =>
                    RecordPushSuccess(pushResponse.StatusCode, acknowledgedUploadedCategories));

                Sessions.ApplyIfCurrent(session, () =>
                    WriteSetting(LAST_SYNC_UTC_KEY, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
            }
            else
            {
                // With no uploads, the commit below removes nothing and cannot complete the
                // migration, because an empty set is never a superset of the non-empty sent keys.
                // It still updates the last-sync timestamp.
                acknowledgedUploadedCategories.Clear();
            }

            await Scheduler.BeforeCommit("progress.acknowledge");
            // Runs even with an empty acknowledged set. The revisions passed in are the ones
            // snapshotted at the start, not the current ones.
            CommitAcknowledgement(
                session,
                acknowledgedUploadedCategories,
                pendingRevisions);

            // Clear DLT tracking after successful sync
            if (acknowledgedUploadedCategories.Contains(CATEGORY_DLT) && _lastUploadedDltTestUuids.Count > 0)
            {
                // DLT test ids from the last upload are marked as pushed only when DLT itself was
                // acknowledged. The list is cleared afterwards so they are not marked again.
                using var dltService = new Views.Tests.PBM.DLTSimulator.Services.DLTDataService();
                await dltService.MarkCloudPushCompleteAsync(_lastUploadedDltTestUuids);
                _lastUploadedDltTestUuids.Clear();
            }

            return true;
        }

        /// <summary>
        /// All five conditions must hold: authenticated, a non-blank uid, not anonymous, the uid
        /// equal to the current session's uid, and this manager's owner session equal to the
        /// current session.
        /// </summary>
        private bool CanSyncNow()
        {
            return _isAuthenticated
                   && !string.IsNullOrWhiteSpace(_currentUid)
                   && !IsAnonymousSession
                   && string.Equals(_currentUid, Sessions.Capture().Uid, StringComparison.Ordinal)
                   && _ownerSession == Sessions.Capture();
        }

        /// <summary>
        /// Blank names are ignored and names are trimmed. Each call raises the revision even if the
        /// category is already pending. Example: marking DLT twice from a counter of 4 leaves it at
        /// revision 6, so an in-flight push of revision 5 cannot clear it.
        /// </summary>
        private void MarkPending(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return;
            }

            lock (_pendingLock)
            {
                _pendingCategories.Add(category.Trim());
                _pendingRevisions[category.Trim()] = ++_nextPendingRevision;
                PersistPendingCategories();
            }
        }

        /// <summary>
        /// Always marks the six non-ACT categories, each with its own new revision. ACT is added
        /// only while its gate is not paused. The result is persisted inside the same lock.
        /// </summary>
        private void MarkAllCategoriesPending()
        {
            lock (_pendingLock)
            {
                // A mark-all is stronger than any in-progress sync merge. Clear the
                // "saved during merge" sets so the next sync pushes everything as-is.
                _savedDuringMerge.Clear();
                _savedDuringMergeForInSyncMark.Clear();

                _pendingCategories.Add(CATEGORY_SYLLABUS);
                _pendingRevisions[CATEGORY_SYLLABUS] = ++_nextPendingRevision;
                _pendingCategories.Add(CATEGORY_ACADEMIC_TESTS);
                _pendingRevisions[CATEGORY_ACADEMIC_TESTS] = ++_nextPendingRevision;
                _pendingCategories.Add(CATEGORY_DLT);
                _pendingRevisions[CATEGORY_DLT] = ++_nextPendingRevision;
                _pendingCategories.Add(CATEGORY_TI);
                _pendingRevisions[CATEGORY_TI] = ++_nextPendingRevision;
                _pendingCategories.Add(CATEGORY_RC);
                _pendingRevisions[CATEGORY_RC] = ++_nextPendingRevision;
                _pendingCategories.Add(CATEGORY_UAV);
                _pendingRevisions[CATEGORY_UAV] = ++_nextPendingRevision;
                if (!_actGate.IsPaused)
                {
                    _pendingCategories.Add(CATEGORY_ACT);
                    _pendingRevisions[CATEGORY_ACT] = ++_nextPendingRevision;
                }

                PersistPendingCategories();
            }
        }

        /// <summary>
        /// The paused check is inside the lock, so it is consistent with the pending set that is
        /// persisted.
        /// </summary>
        private void MarkACTPending()
        {
            lock (_pendingLock)
            {
                if (_actGate.IsPaused)
                {
                    return;
                }

                _pendingCategories.Add(CATEGORY_ACT);
                _pendingRevisions[CATEGORY_ACT] = ++_nextPendingRevision;
                PersistPendingCategories();
            }
        }

        /// <summary>
        /// Returns a case-insensitive copy, so callers can inspect it after the lock is released
        /// without racing later MarkPending calls.
        /// </summary>
        private HashSet<string> SnapshotPendingCategories()
        {
            lock (_pendingLock)
            {
                return new HashSet<string>(_pendingCategories, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Does nothing unless the session is still current. A category is removed only when its
        /// current revision equals the revision that was sent, so a save made during the push keeps
        /// it pending.
        /// </summary>
        private void CommitAcknowledgement(
            AccountSessionTracker.Snapshot session,
            IEnumerable<string> categories,
            IReadOnlyDictionary<string, long> sentRevisions,
            bool completesMigration = true)
        {
            if (!Sessions.ApplyIfCurrent(session, () =>
            {
                lock (_pendingLock)
                {
                    // Remove only the exact revisions that left the device.
                    var distinct = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
                    foreach (var category in distinct)
                    {
                        // A category no longer in the revision map reads as 0. This can never
                        // equal a sent revision produced by MarkPending, so it is left alone.
                        var rev = _pendingRevisions.TryGetValue(category, out var currentRev) ? currentRev : 0;
                        if (sentRevisions.TryGetValue(category, out var sentRev) && rev == sentRev)
                        {
                            _pendingCategories.Remove(category);
                            _pendingRevisions.Remove(category);
                        }
                    }

                    // Complete the one-time backfill only when every sent category was acknowledged.
                    if (completesMigration
                        && !IsLocalMigrationCompleted()
                        && distinct.IsSupersetOf(sentRevisions.Keys))
                    {
                        SetLocalMigrationCompleted(true);
                    }

                    WriteSetting(LAST_SYNC_UTC_KEY, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    PersistPendingCategories();
                }
            }))
            {
                return;
            }
        }

        /// <summary>
        /// Waits 650 ms for a debounce run or GatewayUnavailableRetryDelay for a retry, then syncs
        /// with the cooldown in effect. Exceptions are swallowed so the finally block always runs.
        /// </summary>
        private async Task RunScheduledSyncAsync(AccountSessionTracker.Snapshot session, bool retry)
        {
            try
            {
                await Scheduler.Delay(retry ? GatewayUnavailableRetryDelay : TimeSpan.FromMilliseconds(650));
                await Scheduler.BeforeCommit(retry ? "progress.retry" : "progress.debounce");
                await SyncNowAsync(session);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clears only the flag of this run's kind, and only if the session is still
                // current, so another debounce or retry can be queued. WorkCompleted uses the same
                // tag as BeforeCommit.
                Sessions.ApplyIfCurrent(session, () =>
                {
                    lock (_pendingLock)
                    {
                        if (retry) _gatewayRetryQueued = false;
                        else _syncQueued = false;
                    }
                });
                Scheduler.WorkCompleted(retry ? "progress.retry" : "progress.debounce");
            }
        }

        /// <summary>
        /// Queues at most one debounce run at a time. Calls made while _syncQueued is set, or while
        /// CanSyncNow fails, are dropped, because the queued run will see their pending changes
        /// anyway.
        /// </summary>
        private void QueueBackgroundSync(string reason, AccountSessionTracker.Snapshot? owner = null)
        {
            var session = owner ?? Sessions.Capture();
            var queued = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                lock (_pendingLock)
                {
                    if (_syncQueued)
                    {
                        return;
                    }

                    _syncQueued = true;
                    queued = true;
                }
            });

            if (queued)
            {
                // Fire-and-forget. RunScheduledSyncAsync catches its own exceptions and resets
                // _syncQueued when it finishes.
                _ = RunScheduledSyncAsync(session, retry: false);
            }
        }

        /// <summary>
        /// Never skips while categories are pending, a remote pull is requested, or no sync has
        /// started yet. Otherwise it skips if the last start was less than ForegroundSyncCooldown
        /// ago. Example: with a 30 s cooldown, a start 10 s ago means skip.
        /// </summary>
        private bool ShouldSkipSyncNowByCooldown()
        {
            lock (_pendingLock)
            {
                if (_pendingCategories.Count > 0 || _remotePullRequested)
                {
                    return false;
                }

                if (_lastSyncStartedAtUtc == DateTime.MinValue)
                {
                    return false;
                }

                return (DateTime.UtcNow - _lastSyncStartedAtUtc) < ForegroundSyncCooldown;
            }
        }

        /// <summary>
        /// The category is added to the accumulator only if the upload action completes. A thrown
        /// exception leaves it out, so the caller neither pushes nor acknowledges it.
        /// </summary>
        private static async Task UploadCategorySafelyAsync(string category, Func<Task> uploadAction, ISet<string> successAccumulator)
        {
            try
            {
                await uploadAction();
                successAccumulator.Add(category);
            }
            catch (Exception)
            {
                // Keep this category in pending queue to retry on the next sync run.
            }
        }

        /// <summary>
        /// Blanks the previous status code and error, so settings never show a result from an
        /// earlier push beside this attempt's time.
        /// </summary>
        private void RecordPushAttempt(IEnumerable<string> categories)
        {
            WriteSetting(LAST_PUSH_ATTEMPT_UTC_KEY, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            WriteSetting(LAST_PUSH_STATUS_CODE_KEY, string.Empty);
            WriteSetting(LAST_PUSH_ERROR_KEY, string.Empty);
            WriteSetting(LAST_PUSH_ACKNOWLEDGED_CATEGORIES_KEY, string.Join(",", categories ?? Enumerable.Empty<string>()));
        }

        private void RecordPushSuccess(
            int statusCode,
            IEnumerable<string> acknowledgedCategories)
        {
            WriteSetting(LAST_PUSH_SUCCESS_UTC_KEY, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            WriteSetting(LAST_PUSH_STATUS_CODE_KEY, statusCode.ToString(CultureInfo.InvariantCulture));
            WriteSetting(LAST_PUSH_ERROR_KEY, string.Empty);
            WriteSetting(LAST_PUSH_ACKNOWLEDGED_CATEGORIES_KEY, string.Join(",", acknowledgedCategories ?? Enumerable.Empty<string>()));
        }

        /// <summary>
        /// Leaves the attempted category list and the last success time as they were.
        /// </summary>
        private void RecordPushFailure(int statusCode, string errorMessage)
        {
            WriteSetting(LAST_PUSH_STATUS_CODE_KEY, statusCode.ToString(CultureInfo.InvariantCulture));
            WriteSetting(LAST_PUSH_ERROR_KEY, (errorMessage ?? string.Empty).Trim());
        }

        /// <summary>
        /// Example: attempted {syllabus, dlt} and a response rejecting "DLT" gives {syllabus}.
        /// Matching ignores case.
        /// </summary>
        private static HashSet<string> BuildAcknowledgedCategorySet(
            IEnumerable<string> attemptedCategories,
            JsonElement responsePayload)
        {
            var acknowledged = new HashSet<string>(attemptedCategories ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (acknowledged.Count == 0)
            {
                return acknowledged;
            }

            var rejected = ReadRejectedCategoriesFromPushPayload(responsePayload);
            if (rejected.Count == 0)
            {
                return acknowledged;
            }

            acknowledged.ExceptWith(rejected);
            return acknowledged;
        }

        /// <summary>
        /// Reads two shapes and combines them: a "rejectedCategories" array of strings and a
        /// "rejected" array of objects with a string "category". Wrong kinds and blank names are
        /// skipped. A non-object payload yields an empty set.
        /// </summary>
        private static HashSet<string> ReadRejectedCategoriesFromPushPayload(JsonElement payload)
        {
            var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (payload.ValueKind != JsonValueKind.Object)
            {
                return rejected;
            }

            if (payload.TryGetProperty("rejectedCategories", out var rejectedCategories)
                && rejectedCategories.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in rejectedCategories.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    var category = element.GetString();
                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        rejected.Add(category.Trim());
                    }
                }
            }

            if (payload.TryGetProperty("rejected", out var rejectedItems)
                && rejectedItems.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in rejectedItems.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (!element.TryGetProperty("category", out var categoryValue)
                        || categoryValue.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    var category = categoryValue.GetString();
                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        rejected.Add(category.Trim());
                    }
                }
            }

            return rejected;
        }

        /// <summary>
        /// Pushes a single lesson completion straight to the gateway, without taking _syncLock.
        /// Returns true only when the push succeeds, syllabus is acknowledged and the session is
        /// still current. Any exception returns false.
        /// </summary>
        private async Task<bool> TryFastTrackLessonSyncAsync(string lessonTitle, Subject subject)
        {
            var session = Sessions.Capture();
            if (string.IsNullOrWhiteSpace(lessonTitle))
            {
                return false;
            }

            if (!CanSyncNow())
            {
                return false;
            }

            try
            {
                var userUid = (_currentUid ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(userUid))
                {
                    return false;
                }

                var now = DateTime.UtcNow;
                var metadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(now, now);
                metadata.SyncedAt = DateTime.UtcNow;

                // The id comes from NormalizedLessonId, applied to the lesson title.
                var progress = new UnifiedLessonProgress
                {
                    Id = ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle),
                    LessonTitle = lessonTitle,
                    Subject = ProgressSyncModelHelpers.ToCloudSubjectValue(subject),
                    Completed = true,
                    CompletedAt = now,
                    SyncMetadata = metadata
                };

                var categories = new Dictionary<string, object?>
                {
                    [CATEGORY_SYLLABUS] = new List<Dictionary<string, object?>> { progress.ToFirestoreDictionary() }
                };

                var attemptedCategories = new[] { CATEGORY_SYLLABUS };
                // The push is recorded as a syllabus-only attempt in the same settings used by the
                // full sync cycle.
                RecordPushAttempt(attemptedCategories);
                var ownerUid = session.Uid;
                var response = await WindowsFunctionsGatewayService.Instance.PushProgressBatchAsync(
                    categories,
                    UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                    updateMetadata: true,
                    expectedUid: ownerUid);
                if (!Sessions.IsCurrent(session)) return false;
                if (!response.IsSuccess)
                {
                    RecordPushFailure(response.StatusCode, response.ErrorMessage);
                    return false;
                }

                var acknowledgedCategories = BuildAcknowledgedCategorySet(attemptedCategories, response.Payload);
                Sessions.ApplyIfCurrent(session, () =>
                    RecordPushSuccess(response.StatusCode, acknowledgedCategories));
                // A successful response can still reject syllabus. In that case the success status
                // is recorded, but the method returns false and the last-sync time is not updated.
                if (!acknowledgedCategories.Contains(CATEGORY_SYLLABUS))
                {
                    return false;
                }

                return Sessions.ApplyIfCurrent(session, () =>
                    WriteSetting(LAST_SYNC_UTC_KEY, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stops any existing timer first, so only one poll timer runs. Ticks repeat every
        /// ProgressMetadataPollInterval, with the first tick after one interval.
        /// </summary>
        private void StartProgressMetadataPolling(AccountSessionTracker.Snapshot session)
        {
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                StopProgressMetadataPolling();
                _progressMetadataPollTimer = Scheduler.StartTimer(
                    () => CheckRemoteMetadataTickAsync(session),
                    ProgressMetadataPollInterval,
                    ProgressMetadataPollInterval);
            });
        }

        /// <summary>
        /// The timer is swapped out under the lock and disposed outside it. The last observed
        /// remote time is reset, so the next poll sets a new baseline instead of comparing against
        /// an old account's value.
        /// </summary>
        private void StopProgressMetadataPolling()
        {
            IDisposable? timer = null;
            lock (_listenerLock)
            {
                timer = _progressMetadataPollTimer;
                _progressMetadataPollTimer = null;
                _lastObservedRemoteSyncAtUtc = null;
            }

            timer?.Dispose();
        }

        /// <summary>
        /// Fetches only snapshot metadata, passes it to the full-test run reader, and flags a
        /// remote pull when the remote lastSyncAt moves forward. Failures are ignored until the
        /// next tick.
        /// </summary>
        private async Task CheckRemoteMetadataTickAsync(AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            try
            {
                if (!CanSyncNow())
                {
                    return;
                }

                var snapshotResponse = await FetchSnapshotAsync(session, metadata: true);
                if (!Sessions.IsCurrent(session)) return;
                if (!snapshotResponse.IsSuccess)
                {
                    return;
                }

                // Run scans ride the same document, so the same response can
                // update the run scan state without a second gateway call.
                var run = FullTestSessionReaderService.Current;
                // The run reader gets the payload only if it returns an owner token for this
                // session's uid and generation.
                FullTestSessionOwnerToken? runOwner = run?.CaptureForSession(session.Uid, session.Generation);
                if (runOwner != null)
                {
                    WatchRunScans(run!);
                    run!.ObserveMetadataPayload(snapshotResponse.Payload, runOwner);
                }

                // A remote pull may have been deferred by a fresh local save.
                // The save schedules its own debounce; this metadata callback
                // picks up the pending flag as a defensive second path.
                if (RemotePullStillRequested(session))
                {
                    QueueBackgroundSync("remote_pull_pending", session);
                }

                if (!TryReadRemoteSyncAtUtc(snapshotResponse.Payload, out var remoteSyncAtUtc))
                {
                    return;
                }

                await Scheduler.BeforeCommit("progress.metadata");
                // The first observation only sets the baseline. After that, only a strictly later
                // value flags a pull. Example: baseline 10:00, then 10:00 does nothing and 10:05
                // sets the flag and queues a sync.
                Sessions.ApplyIfCurrent(session, () =>
                {
                    var shouldQueueSync = false;
                    lock (_listenerLock)
                    {
                        if (_lastObservedRemoteSyncAtUtc == null)
                        {
                            _lastObservedRemoteSyncAtUtc = remoteSyncAtUtc;
                            return;
                        }

                        if (remoteSyncAtUtc <= _lastObservedRemoteSyncAtUtc.Value)
                        {
                            return;
                        }

                        _lastObservedRemoteSyncAtUtc = remoteSyncAtUtc;
                        _remotePullRequested = true;
                        shouldQueueSync = true;
                    }

                    if (shouldQueueSync)
                    {
                        // Called outside _listenerLock, after the flag and the baseline have been
                        // updated together.
                        QueueBackgroundSync("remote_progress_changed", session);
                    }
                });
            }
            catch (Exception)
            {
                // Keep polling silently; transient gateway/network failures are retried by timer ticks.
            }
        }

        /// <summary>
        /// Succeeds only when the payload is an object whose "metadata" object has a readable
        /// "lastSyncAt". On failure the out value is DateTime.MinValue.
        /// </summary>
        private static bool TryReadRemoteSyncAtUtc(JsonElement payload, out DateTime remoteSyncAtUtc)
        {
            remoteSyncAtUtc = DateTime.MinValue;
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("metadata", out var metadataElement)
                || metadataElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var metadata = ConvertJsonObjectElementToDictionary(metadataElement);
            if (metadata == null)
            {
                return false;
            }

            var remoteSyncAt = ReadDateTime(metadata, "lastSyncAt");
            if (remoteSyncAt == null)
            {
                return false;
            }

            // Converted to UTC, so later comparisons with the stored baseline share one time
            // basis.
            remoteSyncAtUtc = remoteSyncAt.Value.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// A missing or non-array property yields an empty list. Items that are not objects, or
        /// that fail to convert, are skipped rather than failing the whole read.
        /// </summary>
        private static List<Dictionary<string, object?>> ReadPayloadDocumentArray(JsonElement payload, string propertyName)
        {
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty(propertyName, out var arrayElement)
                || arrayElement.ValueKind != JsonValueKind.Array)
            {
                return new List<Dictionary<string, object?>>();
            }

            var documents = new List<Dictionary<string, object?>>();
            foreach (var item in arrayElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var dictionary = ConvertJsonObjectElementToDictionary(item);
                if (dictionary != null)
                {
                    documents.Add(dictionary);
                }
            }

            return documents;
        }
    }
}

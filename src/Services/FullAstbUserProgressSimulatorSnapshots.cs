/*
 * Matches stored simulator results (UAV, TI, DLT, RC and ACT) to Full ASTB runs, either to attach
 * per-run card lines or to build ordered review legs for summaries and charts. Both paths do the
 * same steps: build candidates from every result set, collect exact result ids from the stored run
 * record or the session winners, decide whether a time window anchored on academic completion may
 * be used, then pass the choice to FullAstbSimulatorLegSelection.SelectLegs. Run records and ACT
 * sessions are loaded by wrappers that turn exceptions into empty lists, so a failed load yields
 * fewer legs rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.ViewModels;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

namespace QuadeLia.Services {
    public static class FullAstbUserProgressSimulatorSnapshots {
        /// <summary>
        /// Upper bound of every run window. Windows start 5 minutes before the academic anchor and
        /// end 10 hours after it, and a matched review sequence may not run longer than this from
        /// its first event.
        /// </summary>
        private static readonly TimeSpan MaxRunSpan = TimeSpan.FromHours(10);
        /// <summary>
        /// Negative on purpose. After a leg is chosen, the next leg's lower bound is 30 minutes
        /// before it, so a leg chosen at 14:00 lets the next code match from 13:30.
        /// </summary>
        private static readonly TimeSpan MinGapBetweenLegs = TimeSpan.FromMinutes(-30);

        /// <summary>
        /// Replaces <see cref="CompletedTestData.FullAstbSimulatorLines"/> for Full ASTB rows using the same local windows as reference cards.
        /// </summary>
        public static async Task AttachSimulatorLinesAsync(
            IList<CompletedTestData>? completedRuns,
            FullAstbUserProgressSimulatorSnapshotInput input) {
            // ACT sessions are always loaded, but owner run records are fetched only when there is
            // at least one run to process.
            var actSessions = await LoadActSessionsSafeAsync();
            IReadOnlyList<FullRunRecord> runRecords = completedRuns is { Count: > 0 }
                ? await LoadOwnerRecordsSafeAsync()
                : [];

            if (completedRuns is not null) {
                foreach (var run in completedRuns) {
                    var inferred = run.InferredFullRunPresetKey;
                    var runId = run.SharedUUID;
                    // A run without a SharedUUID gets no record, so its scope and exact ids come
                    // only from the inferred preset and the session winners.
                    var record = string.IsNullOrWhiteSpace(runId)
                        ? null
                        : runRecords.FirstOrDefault(r => r is not null
                                                         && FullRunRecord.SameRunId(r.RunId, runId));
                    var scope = FullAstbSimulatorLegSelection.ScopeForRun(
                        record,
                        inferred,
                        PresetCodesOrEmpty);
                    // The preset key falls back from the scope's key to the inferred key, then to
                    // "acad".
                    var presetKey = string.IsNullOrWhiteSpace(scope.PresetKey)
                        ? (string.IsNullOrWhiteSpace(inferred) ? "acad" : inferred)
                        : scope.PresetKey;
                    // Only the "acad", "all", "anit" and "sims" presets (compared
                    // case-insensitively) get simulator lines. Any other run keeps its existing
                    // lines and inferred preset key unchanged.
                    if (!string.Equals(presetKey, "acad", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(presetKey, "all", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(presetKey, "anit", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(presetKey, "sims", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    // Window example: academic end 09:00 gives 08:55 to 19:00. The comparisons
                    // clamp to DateTime.MinValue and MaxValue so that Subtract and Add cannot
                    // leave the DateTime range.
                    var academicEnd = run.LatestAcademicDate ?? run.DateTaken;
                    var windowStart = academicEnd > DateTime.MinValue.AddMinutes(5)
                        ? academicEnd.Subtract(TimeSpan.FromMinutes(5))
                        : DateTime.MinValue;
                    var windowEnd = academicEnd < DateTime.MaxValue.Subtract(MaxRunSpan)
                        ? academicEnd.Add(MaxRunSpan)
                        : DateTime.MaxValue;
                    var simCodes = scope.SimulatorCodes;
                    // Maps simulator code to a required result id, taken from the run record or
                    // else from the session winner for this runId, which may be blank here.
                    var exactIds = FullAstbSimulatorLegSelection.ExactResultIds(
                        simCodes,
                        record,
                        code => FullRunMembership.SessionWinnerResultId(runId, code));
                    // When the window is not allowed, null bounds are passed instead of the
                    // computed window.
                    var mayUseWindow = FullAstbSimulatorLegSelection.MayUseTimeWindow(
                        record,
                        exactIds,
                        presetKey);
                    var lines = BuildLinesForWindow(
                        input,
                        actSessions,
                        simCodes,
                        mayUseWindow ? windowStart : null,
                        mayUseWindow ? windowEnd : null,
                        exactIds);
                    // Replaces any earlier lines, including with an empty list when nothing was
                    // selected.
                    run.FullAstbSimulatorLines = lines;

                    // Run-plan runs keep the scope's preset, falling back to the inferred one.
                    // Other runs are refined using the line count only when lines were found; with
                    // no lines the inferred key is written back unchanged.
                    run.InferredFullRunPresetKey = scope.IsRunPlanRun
                        ? (string.IsNullOrWhiteSpace(scope.PresetKey) ? inferred : scope.PresetKey)
                        : lines.Count > 0
                            ? FullAstbUserProgressCardLayout.RefineInferredPresetKey(
                                presetKey,
                                run,
                                lines.Count)
                            : inferred;
                }
            }
        }

        /// <summary>
        /// Turns ArgumentException and InvalidOperationException from the preset lookup into an
        /// empty code list. Other exceptions still propagate.
        /// </summary>
        private static IReadOnlyList<string> PresetCodesOrEmpty(string presetKey) {
            try {
                return AstbRunPlanLoader.PresetCodes(presetKey);
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) {
                return [];
            }
        }

        private static List<FullAstbUserProgressSimulatorLine> BuildLinesForWindow(
            FullAstbUserProgressSimulatorSnapshotInput input,
            IReadOnlyList<ACTSessionRecord> actSessions,
            IReadOnlyList<string> simCodesInOrder,
            DateTime? windowStart,
            DateTime? windowEnd,
            IReadOnlyDictionary<string, string> exactIds) {
            // With no simulator codes, no candidates are built and no factories run.
            if (simCodesInOrder.Count == 0) {
                return [];
            }

            // SelectLegs returns line factories. Each is invoked only here, so metrics are built
            // just for the chosen legs, and factories that return null are dropped.
            return FullAstbSimulatorLegSelection.SelectLegs(simCodesInOrder, CardLineCandidates(input, actSessions), exactIds, windowStart, windowEnd)
                .Select(buildLine => buildLine())
                .Where(line => line != null)
                .ToList()!;
        }

        /// <summary>
        /// Builds a deferred line factory for every non-null row. Window eligibility differs by
        /// type: UAV needs targets, TI needs full training mode with questions, DLT needs full
        /// training mode with a date, RC needs a full exam, and ACT needs a full session with a
        /// date.
        /// </summary>
        private static List<FullAstbSimulatorLegCandidate<Func<FullAstbUserProgressSimulatorLine>>>
            CardLineCandidates(
                FullAstbUserProgressSimulatorSnapshotInput input,
                IReadOnlyList<ACTSessionRecord> actSessions) {
            var candidates = new List<FullAstbSimulatorLegCandidate<Func<FullAstbUserProgressSimulatorLine>>>();

            foreach (var r in (input.Uav ?? []).Where(u => u is not null)) {
                candidates.Add(CardCandidate("UAV", r.TestUUID.ToString(), r.DateTaken, r.TotalTargets > 0,
                    () => FullAstbUserProgressSimulatorMetrics.FromUav(r, r.DateTaken)));
            }

            foreach (var r in (input.Ti ?? []).Where(t => t is not null)) {
                candidates.Add(CardCandidate("TI", r.TestUUID.ToString(), r.DateTaken,
                    r.IsFullTrainingMode && r.TotalQuestions > 0,
                    () => FullAstbUserProgressSimulatorMetrics.FromTi(r, r.DateTaken)));
            }

            foreach (var r in (input.Dlt ?? []).Where(d => d is not null)) {
                // A DLT row without a date is dated DateTime.MinValue and is never
                // window-eligible.
                candidates.Add(CardCandidate("DLT", r.TestUUID.ToString(), r.DateTaken ?? DateTime.MinValue,
                    r.IsFullTrainingMode && r.DateTaken != null,
                    () => FullAstbUserProgressSimulatorMetrics.FromDlt(r, r.DateTaken ?? DateTime.MinValue)));
            }

            foreach (var r in (input.Rc ?? []).Where(g => g is not null)) {
                candidates.Add(CardCandidate("RC", r.GameUUID.ToString(), r.DateTaken, IsRcFullRun(r),
                    () => FullAstbUserProgressSimulatorMetrics.FromRc(r, r.DateTaken)));
            }

            foreach (var session in (actSessions ?? []).Where(s => s is not null)) {
                // ACT times are converted from UTC to local so they can be compared with the other
                // rows and with the local window. The metrics factory still gets the original UTC
                // value, or MinValue when there is none.
                var date = session.DateTaken is { } acadUtc
                    ? FullAstbSimulatorLegSelection.LocalTimeFromUtc(acadUtc)
                    : DateTime.MinValue;
                candidates.Add(CardCandidate("ACT", session.Id, date,
                    session.IsFull && session.DateTaken is not null,
                    () => FullAstbUserProgressSimulatorMetrics.FromAct(
                        session,
                        session.DateTaken ?? DateTime.MinValue)));
            }

            return candidates;
        }

        /// <summary>
        /// Wraps one result as a selection candidate. A null result id becomes an empty string.
        /// </summary>
        private static FullAstbSimulatorLegCandidate<Func<FullAstbUserProgressSimulatorLine>> CardCandidate(
            string code,
            string resultId,
            DateTime date,
            bool windowEligible,
            Func<FullAstbUserProgressSimulatorLine> line) => new() {
            PlanCode = code,
            ResultId = resultId ?? string.Empty,
            DateTaken = date,
            WindowEligible = windowEligible,
            Row = line,
        };

        /// <summary>
        /// Picks at most one ACT session between after and before, using winnerId (trimmed) as the
        /// exact id when it is given. Returns null when SelectLegs yields nothing.
        /// </summary>
        internal static ACTSessionRecord? SelectActSession(
            IReadOnlyList<ACTSessionRecord> sessions,
            DateTime after,
            DateTime before,
            string? winnerId) {
            var candidates = (sessions ?? [])
                .Where(s => s is not null)
                .Select(s => new FullAstbSimulatorLegCandidate<ACTSessionRecord> {
                    PlanCode = "ACT",
                    ResultId = s.Id ?? string.Empty,
                    DateTaken = s.DateTaken is { } acadUtc
                        ? FullAstbSimulatorLegSelection.LocalTimeFromUtc(acadUtc)
                        : DateTime.MinValue,
                    WindowEligible = s.IsFull && s.DateTaken is not null,
                    Row = s,
                })
                .ToList();
            // Case-insensitive, so the plan code "ACT" matches regardless of casing.
            var exactIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(winnerId)) {
                exactIds["ACT"] = winnerId.Trim();
            }
            return FullAstbSimulatorLegSelection.SelectLegs(new[] { "ACT" }, candidates, exactIds, after, before)
                .FirstOrDefault();
        }

        /// <summary>
        /// A game counts as a full RC run if it was played in full-exam mode or if it carries
        /// full-exam data.
        /// </summary>
        private static bool IsRcFullRun(RearCockpitGameData row) =>
            row.TrainingMode == RCTrainingMode.RcFullExam
            || row.RcFullExamData is not null;

        /// <summary>
        /// Loads ACT sessions and removes those whose ids are lost attempts or session losers. Any
        /// failure yields an empty list, which means no ACT legs can be selected.
        /// </summary>
        private static async Task<IReadOnlyList<ACTSessionRecord>> LoadActSessionsSafeAsync() {
            try {
                var sessions = await QuadeLia.Views.Tests.PBM.ACTSimulator.Services.ACTSaving
                    .LoadSessionsAsync();
                var lose = await FullASTBAggregationService.LostAttemptIdsAsync();
                // Adds the session loser ids into the set returned by LostAttemptIdsAsync, so one
                // set holds both.
                lose.UnionWith(FullRunMembership.SessionLoserIds());
                return FullTestSession.FullRunRemoteRowRules
                    .WithoutRunMembers(
                        sessions,
                        session => session.Id,
                        lose);
            } catch (Exception) {
                return [];
            }
        }

        /// <summary>
        /// Ordered simulator review rows for summary / charts. Academic completion anchors the run window so
        /// practice rows elsewhere in storage are not swept in.
        /// </summary>
        public static async Task<IReadOnlyList<FullAstbSimulatorReviewLeg>> ResolveReviewLegsAsync(
            IReadOnlyList<string> planCodes,
            DateTime? academicCompletedAt,
            string? runId = null) =>
            (await ResolveReviewScopeAsync(planCodes, academicCompletedAt, runId)).Legs;

        /// <summary>
        /// Same ordered legs as <see cref="ResolveReviewLegsAsync"/>, plus the simulator codes after
        /// applying <see cref="FullRunRecord"/> policy — callers must use those codes for expansion/inject.
        /// </summary>
        public static async Task<(
            IReadOnlyList<string> SimCodes,
            IReadOnlyList<FullAstbSimulatorReviewLeg> Legs)> ResolveReviewScopeAsync(
                IReadOnlyList<string> planCodes,
                DateTime? academicCompletedAt,
                string? runId = null,
                string? presetKey = null) {
            // Only the simulator codes from the plan matter. When there are none, it returns at
            // once, before loading any data.
            var simCodes = FullAstbSimulatorReviewUi.PlanSimulatorCodes(planCodes);
            if (simCodes.Count == 0) {
                return (simCodes, Array.Empty<FullAstbSimulatorReviewLeg>());
            }

            // The record is loaded only when runId is non-blank. When found, its scope replaces
            // the codes taken from the plan.
            var record = await LoadRunRecordSafeAsync(runId);
            if (record != null) {
                // The stored run row decides which simulator codes belong to this run.
                simCodes = FullAstbSimulatorLegSelection.ScopeForRun(record, presetKey, PresetCodesOrEmpty).SimulatorCodes;
                if (simCodes.Count == 0) {
                    return (simCodes, Array.Empty<FullAstbSimulatorReviewLeg>());
                }
            }

            // All test data is loaded fresh on each call, with no caching at this level.
            var service = new UserProgressDataService();
            var all = await service.LoadAllTestDataAsync();
            var actSessions = await LoadActSessionsSafeAsync();
            var exactIds = FullAstbSimulatorLegSelection.ExactResultIds(
                simCodes,
                record,
                code => FullRunMembership.SessionWinnerResultId(runId, code));
            // An explicit preset takes priority. Otherwise the stored record's preset is used, or
            // null when there is no record.
            var allowWindow = FullAstbSimulatorLegSelection.MayUseTimeWindow(
                record,
                exactIds,
                presetKey ?? record?.Preset);
            var legs = await ResolveReviewLegsWithoutLosersAsync(
                    simCodes,
                    academicCompletedAt,
                    all,
                    actSessions,
                    exactIds,
                    allowWindow);
            return (simCodes, legs);
        }

        /// <summary>
        /// Returns null for a blank runId without any I/O. Otherwise it loads every owner record
        /// and matches with FullRunRecord.SameRunId.
        /// </summary>
        private static async Task<FullRunRecord?> LoadRunRecordSafeAsync(string? runId) {
            if (string.IsNullOrWhiteSpace(runId)) {
                return null;
            }
            var owned = await LoadOwnerRecordsSafeAsync();
            return owned.FirstOrDefault(r => r is not null
                                             && FullRunRecord.SameRunId(r.RunId, runId));
        }

        /// <summary>
        /// Returns empty when there is no current owner uid. The RecordsForOwner delegate is used
        /// when it is set, else the shared store, and null results and exceptions both become an
        /// empty list.
        /// </summary>
        private static async Task<IReadOnlyList<FullRunRecord>> LoadOwnerRecordsSafeAsync() {
            try {
                var uid = FullRunHost.CurrentOwnerUid();
                if (string.IsNullOrWhiteSpace(uid)) {
                    return [];
                }
                return FullRunMembership.RecordsForOwner is { } load
                    ? await load(uid) ?? []
                    : await FullRunRecordStore.Shared.LoadOwnerAsync(uid) ?? [];
            } catch (Exception) {
                return [];
            }
        }

        /// <summary>
        /// Chooses in this order: with no window allowed, exact ids only; with an academic anchor,
        /// the anchored window; with exact ids, no window; otherwise the latest complete sequence.
        /// </summary>
        internal static async Task<IReadOnlyList<FullAstbSimulatorReviewLeg>> ResolveReviewLegsWithoutLosersAsync(
            IReadOnlyList<string> simCodes,
            DateTime? academicCompletedAt,
            UserProgressAllData? all,
            IReadOnlyList<ACTSessionRecord> actSessions,
            IReadOnlyDictionary<string, string>? exactResultIds = null,
            bool allowWindow = true) {
            all ??= new UserProgressAllData();
            var lose = await FullASTBAggregationService.LostAttemptIdsAsync();
            // Runs on all before the candidates are built, so any rows it drops from all never
            // become candidates.
            UserProgressViewModel.DropRunLoserRows([], all, lose);
            var candidates = ReviewLegCandidates(new FullAstbUserProgressSimulatorSnapshotInput {
                Dlt = all.DLTTests ?? [],
                Uav = all.UAVTests ?? [],
                Ti = all.TITests ?? [],
                Rc = all.RCTests ?? [],
            }, actSessions);
            var resultIds = exactResultIds ?? new Dictionary<string, string>();
            if (!allowWindow) {
                return FullAstbSimulatorLegSelection.SelectLegs(simCodes, candidates, resultIds, null, null);
            }
            if (academicCompletedAt is { } anchor) {
                // Example: anchor 10:00 gives a window of 09:55 to 20:00.
                var from = anchor.Subtract(TimeSpan.FromMinutes(5));
                var to = anchor.Add(MaxRunSpan);
                return FullAstbSimulatorLegSelection.SelectLegs(simCodes, candidates, resultIds, from, to);
            }
            if (resultIds.Count > 0) {
                return FullAstbSimulatorLegSelection.SelectLegs(simCodes, candidates, resultIds, null, null);
            }

            return ResolveLatestSimulatorSequence(candidates, simCodes);
        }

        /// <summary>
        /// Sorts the window-eligible events by date and tries start points from the latest
        /// backward, so the latest-starting complete sequence wins. If none matches, it selects
        /// within a window from 10 hours ago to 5 minutes from now, with no exact ids.
        /// </summary>
        private static List<FullAstbSimulatorReviewLeg> ResolveLatestSimulatorSequence(
            IReadOnlyList<FullAstbSimulatorLegCandidate<FullAstbSimulatorReviewLeg>> candidates,
            IReadOnlyList<string> simCodes) {
            var orderedEvents = candidates
                .Where(c => c.WindowEligible)
                .Select(c => c.Row)
                .OrderBy(e => e.DateTaken)
                .ToList();

            for (var i = orderedEvents.Count - 1; i >= 0; i--) {
                if (TryMatchReviewSequence(orderedEvents, i, simCodes, out var matched)) {
                    return matched;
                }
            }

            return FullAstbSimulatorLegSelection.SelectLegs(
                simCodes,
                candidates,
                null,
                DateTime.Now.Subtract(MaxRunSpan),
                DateTime.Now.AddMinutes(5));
        }

        /// <summary>
        /// Greedy matcher. For each code in order, it takes the first later event with that code,
        /// moving scanFrom past each choice so that no event is used twice. The start event need
        /// not match the first code.
        /// </summary>
        private static bool TryMatchReviewSequence(
            List<FullAstbSimulatorReviewLeg> orderedEvents,
            int startIndex,
            IReadOnlyList<string> simCodes,
            out List<FullAstbSimulatorReviewLeg> matched) {
            matched = [];
            var anchor = orderedEvents[startIndex].DateTaken.Subtract(TimeSpan.FromMinutes(5));
            var runStart = orderedEvents[startIndex].DateTaken;
            var scanFrom = startIndex;
            for (var ci = 0; ci < simCodes.Count; ci++) {
                var code = simCodes[ci];
                FullAstbSimulatorReviewLeg? chosen = null;
                for (var i = scanFrom; i < orderedEvents.Count; i++) {
                    var e = orderedEvents[i];
                    if (!string.Equals(e.PlanCode, code, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    if (e.DateTaken < anchor) {
                        continue;
                    }
                    // The span is measured from the start event, not from the previous leg. With
                    // codes UAV and TI, a start at 12:00 and the only TI at 23:00, the 11-hour gap
                    // stops the search for that code and the match fails.
                    if (e.DateTaken - runStart > MaxRunSpan) {
                        break;
                    }
                    chosen = e;
                    scanFrom = i + 1;
                    break;
                }

                if (chosen == null) {
                    // A failed match returns an empty list, never a partial sequence.
                    matched = [];
                    return false;
                }
                matched.Add(chosen);
                anchor = chosen.DateTaken.Add(MinGapBetweenLegs);
            }

            return matched.Count == simCodes.Count;
        }

        /// <summary>
        /// Mirrors CardLineCandidates with the same eligibility rules, but builds review legs up
        /// front instead of deferred factories. Each leg's DateTaken equals its candidate date,
        /// which is local time for ACT.
        /// </summary>
        private static List<FullAstbSimulatorLegCandidate<FullAstbSimulatorReviewLeg>> ReviewLegCandidates(
            FullAstbUserProgressSimulatorSnapshotInput input,
            IReadOnlyList<ACTSessionRecord> actSessions) {
            var candidates = new List<FullAstbSimulatorLegCandidate<FullAstbSimulatorReviewLeg>>();

            foreach (var r in (input.Uav ?? []).Where(u => u is not null)) {
                candidates.Add(Candidate("UAV", r.TestUUID.ToString(), r.DateTaken, r.TotalTargets > 0,
                    new FullAstbSimulatorReviewLeg { PlanCode = "UAV", DateTaken = r.DateTaken, Uav = r }));
            }
            foreach (var r in (input.Ti ?? []).Where(t => t is not null)) {
                candidates.Add(Candidate("TI", r.TestUUID.ToString(), r.DateTaken,
                    r.IsFullTrainingMode && r.TotalQuestions > 0,
                    new FullAstbSimulatorReviewLeg { PlanCode = "TI", DateTaken = r.DateTaken, Ti = r }));
            }
            foreach (var r in (input.Dlt ?? []).Where(d => d is not null)) {
                var d = r.DateTaken ?? DateTime.MinValue;
                candidates.Add(Candidate("DLT", r.TestUUID.ToString(), d,
                    r.IsFullTrainingMode && r.DateTaken != null,
                    new FullAstbSimulatorReviewLeg { PlanCode = "DLT", DateTaken = d, Dlt = r }));
            }
            foreach (var r in (input.Rc ?? []).Where(g => g is not null)) {
                candidates.Add(Candidate("RC", r.GameUUID.ToString(), r.DateTaken, IsRcFullRun(r),
                    new FullAstbSimulatorReviewLeg { PlanCode = "RC", DateTaken = r.DateTaken, Rc = r }));
            }
            foreach (var session in (actSessions ?? []).Where(s => s is not null)) {
                var date = session.DateTaken is { } acadUtc
                    ? FullAstbSimulatorLegSelection.LocalTimeFromUtc(acadUtc)
                    : DateTime.MinValue;
                candidates.Add(Candidate("ACT", session.Id, date, session.IsFull && session.DateTaken is not null,
                    new FullAstbSimulatorReviewLeg { PlanCode = "ACT", DateTaken = date, Act = session }));
            }

            return candidates;
        }

        /// <summary>
        /// Same as CardCandidate, but the candidate's row is a review leg. A null result id becomes
        /// an empty string.
        /// </summary>
        private static FullAstbSimulatorLegCandidate<FullAstbSimulatorReviewLeg> Candidate(
            string code,
            string resultId,
            DateTime date,
            bool windowEligible,
            FullAstbSimulatorReviewLeg leg) => new() {
            PlanCode = code,
            ResultId = resultId ?? string.Empty,
            DateTaken = date,
            WindowEligible = windowEligible,
            Row = leg,
        };
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Models;

namespace QuadeLia.Services
{
    /// <summary>
    /// Singleton manager for Full ASTB and Full OAR runs (Academic subtest order from preset).
    /// </summary>
    public class FullASTBManager
    {
        private static FullASTBManager? _instance;
        private static readonly object _lock = new object();
        public static FullASTBManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The second null check inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        _instance ??= new FullASTBManager();
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>Active preset key (e.g. acad, oar).</summary>
        public string PresetKey { get; private set; } = "acad";

        /// <summary>Ordered plan codes for the active preset.</summary>
        public IReadOnlyList<string> PlanOrder { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Codes are stored trimmed and upper-cased, and the comparer ignores case, so "mk" and
        /// "MK" count as the same leg.
        /// </summary>
        private readonly HashSet<string> _completedPlanCodes = new(StringComparer.OrdinalIgnoreCase);

        // Session management
        public string SharedUUID { get; private set; } = string.Empty;
        /// <summary>
        /// This ranges from 1 to TotalComponents, with TotalComponents + 1 meaning the run is
        /// finished; IsSequenceComplete depends on that.
        /// </summary>
        public int CurrentComponentNumber { get; private set; } = 1; // 1-based, up to TotalComponents
        public List<TestSubject> CompletedComponents { get; private set; } = new();
        public DateTime SessionStartTime { get; private set; } = DateTime.Now;
        
        // Store test question banks for batch storage (maintaining existing logic)
        public Dictionary<TestSubject, TestQuestionBankManager> TempTestResults { get; private set; } = new();
        public string CurrentAttemptId { get; private set; } = string.Empty;
        public string CurrentAttemptCode { get; private set; } = string.Empty;
        
        /// <summary>
        /// Private constructor for singleton pattern
        /// </summary>
        private FullASTBManager()
        {
            // The field initializers already set most of this state; Reset also sets Kind,
            // PresetKey and PlanOrder explicitly.
            Reset();
        }
        
        /// <summary>Whether a Full ASTB or Full OAR session is active.</summary>
        public bool IsFullASTBActive { get; private set; } = false;

        /// <summary>True when <see cref="Kind"/> is Full OAR.</summary>
        public bool IsFullOARActive => IsFullASTBActive && Kind == FullRunKind.AcademicOAR;

        /// <summary>Which full pipeline is running (ASTB vs OAR).</summary>
        public FullRunKind Kind { get; private set; } = FullRunKind.AcademicASTB;

        /// <summary>Label for the active preset.</summary>
        public string ChoiceLabel => AstbRunPlanLoader.ChoiceLabel(PresetKey);

        /// <summary>
        /// First plan index (0-based) in the active preset that is not yet completed. Used when TakeTest jumps to a
        /// bank and we must return to the Full Run list at the next leg.
        /// </summary>
        public int PlanCursor
        {
            get
            {
                // The cursor is the first leg not yet done, so legs done out of order leave it at
                // the earliest gap rather than moving it past them.
                for (var i = 0; i < PlanOrder.Count; i++)
                {
                    if (!IsPlanCodeDone(PlanOrder[i]))
                        return i;
                }

                // Returning Count when every leg is done lets CurrentPlanCode test cursor < Count
                // and return null.
                return PlanOrder.Count;
            }
        }

        /// <summary>Next uncompleted plan code in browse order, or <c>null</c> when the plan is exhausted.</summary>
        public string? CurrentPlanCode
        {
            get
            {
                return PlanCursor < PlanOrder.Count ? PlanOrder[PlanCursor] : null;
            }
        }

        /// <summary>Records a plan code as finished so <see cref="PlanCursor"/> advances (e.g. Full ASTB dynamic legs).</summary>
        public void MarkPlanCodeCompleted(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;
            // The stored form matches the normalization in ResumeRun, so codes marked either way
            // are found by the same lookup.
            _completedPlanCodes.Add(code.Trim().ToUpperInvariant());
        }

        /// <summary>Whether the preset uses the shared Full Run host.</summary>
        public static bool UsesFullTestRunHost(string? presetKey)
            => FullTestV2ExitCopy.UsesFullTestRunHost(presetKey);

        public bool IsPlanCodeCompleted(string? code)
        {
            // A null code reaches the set lookup with the null-forgiving operator in place.
            return IsPlanCodeDone(code!);
        }

        /// <summary>Human legs in the active preset that count as mounted/closed (order preserved).</summary>
        public IReadOnlyList<string> SavedCheckpointDisplayNames()
            => FullTestV2ExitCopy.SavedDisplayNames(PlanOrder, IsPlanCodeCompleted);

        /// <summary>Back-button copy driven by <see cref="CurrentPlanCode"/>.</summary>
        public string FullTestAcademicInProgressLeaveMessage()
            => FullTestV2ExitCopy.AcademicInProgressLeaveMessage(
                SavedCheckpointDisplayNames(),
                CurrentPlanCode ?? string.Empty);

        /// <summary>Delegates to <see cref="FullTestSimulatorInProgressLeaveMessage"/> using the current session leg plus optional launcher code.</summary>
        public string FullTestSimulatorMenuBackMessage(FullRunSimulatorContext? fullRun)
            => FullTestSimulatorInProgressLeaveMessage(fullRun);

        public string FullTestSimulatorInProgressLeaveMessage(FullRunSimulatorContext? fullRun)
        {
            // ResolveLegPlanCode chooses between the session's current leg and the launcher's
            // code.
            var planCode = FullTestV2ExitCopy.ResolveLegPlanCode(CurrentPlanCode, fullRun);
            return FullTestV2ExitCopy.SimulatorInProgressLeaveMessage(SavedCheckpointDisplayNames(), planCode);
        }

        public string FullTestSimulatorInProgressLeaveMessageForPlanCode(string? planCode)
            => FullTestV2ExitCopy.SimulatorInProgressLeaveMessage(SavedCheckpointDisplayNames(), planCode ?? string.Empty);

        private bool IsPlanCodeDone(string code)
        {
            // A leg counts as done if its code was marked, or if it maps to an academic subject
            // that was completed through CompleteCurrentComponent.
            if (_completedPlanCodes.Contains(code))
                return true;
            return AstbRunPlanLoader.TryMapAcademicSubject(code, out TestSubject subj) &&
                   CompletedComponents.Contains(subj);
        }

        /// <summary>Academic subtest currently in the flow (computed when the session starts).</summary>
        public TestSubject CurrentComponent { get; private set; } = TestSubject.MathKnowledgeSkills;

        /// <summary>Academic subtests in plan order (for batch storage).</summary>
        public IReadOnlyList<TestSubject> Plan
        {
            get
            {
                var list = new List<TestSubject>();
                foreach (var code in PlanOrder)
                {
                    // Legs that don't map to an academic subject are left out, so Plan can be
                    // shorter than PlanOrder and its indices don't line up with plan numbers.
                    if (AstbRunPlanLoader.TryMapAcademicSubject(code, out var subj))
                        list.Add(subj);
                }

                return list;
            }
        }

        /// <summary>Total numbered lines in the active preset.</summary>
        public int TotalComponents => PlanOrder.Count;

        /// <summary>
        /// Starts a Full ASTB or Full OAR session for the given preset (defaults: <see cref="FullRunKind.AcademicASTB"/> → <c>acad</c>,
        /// <see cref="FullRunKind.AcademicOAR"/> → <c>oar</c>).
        /// </summary>
        public string StartFullRunSession(FullRunKind kind, string? presetKey = null)
        {
            Kind = kind;
            // Full OAR always uses the "oar" preset, so any presetKey passed in is ignored for
            // that kind.
            PresetKey = ResolvePresetKey(kind, presetKey);

            // PlanOrder must be loaded before ResolveCurrentAcademicComponent below, which walks
            // it.
            PlanOrder = AstbRunPlanLoader.PresetCodes(PresetKey);
            IsFullASTBActive = true;

            // Generate shared UUID for this Full run session
            SharedUUID = Guid.NewGuid().ToString().ToUpperInvariant();
            CurrentComponentNumber = 1;
            CompletedComponents.Clear();
            _completedPlanCodes.Clear();
            TempTestResults.Clear();
            // This runs after the completed sets are cleared, so PlanCursor starts from the first
            // leg of the new run. It also overwrites CurrentComponentNumber set just above.
            CurrentComponent = ResolveCurrentAcademicComponent();
            SessionStartTime = DateTime.Now;

            return SharedUUID;
        }

        private static string ResolvePresetKey(FullRunKind kind, string? presetKey)
        {
            // The OAR check comes first so that OAR always resolves to "oar".
            if (kind == FullRunKind.AcademicOAR)
                return "oar";
            if (!string.IsNullOrWhiteSpace(presetKey))
                return presetKey;
            return "acad";
        }

        /// <summary>Finds the first academic plan line index ≥ <see cref="PlanCursor"/> that maps to a subject.</summary>
        private TestSubject ResolveCurrentAcademicComponent()
        {
            // This also sets CurrentComponentNumber as a side effect, to the 1-based line of the
            // subject it finds. For example, plan [X, MK] with nothing done gives number 2 when X
            // is not academic.
            for (var i = PlanCursor; i < PlanOrder.Count; i++)
            {
                if (AstbRunPlanLoader.TryMapAcademicSubject(PlanOrder[i], out var subj))
                {
                    CurrentComponentNumber = i + 1;
                    return subj;
                }
            }

            // When no academic line remains, this falls back to MathKnowledgeSkills and leaves
            // CurrentComponentNumber unchanged.
            return TestSubject.MathKnowledgeSkills;
        }

        /// <summary>Backward-compatible entry: starts <see cref="FullRunKind.AcademicASTB"/>.</summary>
        public string StartFullASTBSession()
        {
            return StartFullRunSession(FullRunKind.AcademicASTB);
        }
        
        /// <summary>
        /// Reconstitutes an in-memory session for an existing run. <paramref name="kind"/> picks the preset ordering;
        /// <paramref name="completedPlanCodes"/> are the already-closed legs.
        /// </summary>
        public void ResumeRun(
            string sessionId,
            FullRunKind kind,
            System.Collections.Generic.IEnumerable<string> completedPlanCodes,
            string? presetKey = null)
        {
            Kind = kind;
            PresetKey = ResolvePresetKey(kind, presetKey);
            PlanOrder = AstbRunPlanLoader.PresetCodes(PresetKey);
            IsFullASTBActive = true;
            // The session id is kept as given and not upper-cased, unlike the UUID that
            // StartFullRunSession generates.
            SharedUUID = sessionId ?? string.Empty;

            CompletedComponents.Clear();
            _completedPlanCodes.Clear();
            TempTestResults.Clear();

            foreach (var raw in completedPlanCodes ?? System.Linq.Enumerable.Empty<string>())
            {
                var code = raw?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                // Codes that aren't in the active preset are dropped, so a saved run from a
                // different preset can't mark legs done here.
                if (!PlanOrder.Contains(code, StringComparer.OrdinalIgnoreCase))
                    continue;
                _completedPlanCodes.Add(code);
            }

            // Completed subjects are rebuilt in plan order, so CompletedComponents follows the
            // preset sequence rather than the order the input arrived in.
            foreach (var planCode in PlanOrder)
            {
                if (!_completedPlanCodes.Contains(planCode))
                    continue;
                if (AstbRunPlanLoader.TryMapAcademicSubject(planCode, out var subj))
                    CompletedComponents.Add(subj);
            }

            var cursor = PlanCursor;
            // The clamp keeps the number within 1 to Count even when every leg is done. For
            // example, 3 of 3 done gives cursor 3, so 4 is clamped to 3, and IsSequenceComplete
            // then stays false after a resume.
            CurrentComponentNumber =
                Math.Clamp(cursor + 1, 1, Math.Max(1, PlanOrder.Count));

            // This can overwrite the clamped number above with the line of the next academic
            // subject.
            CurrentComponent = ResolveCurrentAcademicComponent();
            SessionStartTime = DateTime.Now;
        }

        /// <summary>Clears in-progress Full Run session state (e.g. user exits without completing).</summary>
        public void Exit()
        {
            // PlanOrder, Kind and SharedUUID are kept after exit; only the active flag, the
            // attempt fields and progress are cleared.
            IsFullASTBActive = false;
            CurrentAttemptId = string.Empty;
            CurrentAttemptCode = string.Empty;
            CompletedComponents.Clear();
            _completedPlanCodes.Clear();
            TempTestResults.Clear();
        }

        /// <summary>
        /// Update the stored current (in-flight) attempt for this Full Run — used so multiple
        /// Full Runs can share plan codes (e.g. Pr-Oar) and the Pr-Oar Replay picker can restore
        /// the user's chosen version.
        /// </summary>
        public void SetActiveAttempt(string? planCode, string? attemptId)
        {
            CurrentAttemptCode = (planCode ?? string.Empty).Trim().ToUpperInvariant();
            CurrentAttemptId = (attemptId ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>Clears current-leg attempt bookkeeping.</summary>
        public void ClearActiveAttempt()
        {
            CurrentAttemptCode = string.Empty;
            CurrentAttemptId = string.Empty;
        }
        
        /// <summary>
        /// Records the completed academic subtest; returns whether a plan line follows it.
        /// </summary>
        public bool CompleteCurrentComponent(TestSubject completedComponent, TestQuestionBankManager? testManager = null)
        {
            // Outside an active run nothing is recorded and false is returned, so results from
            // standalone tests are never buffered.
            if (!IsFullASTBActive) return false;

            if (!CompletedComponents.Contains(completedComponent))
            {
                CompletedComponents.Add(completedComponent);
            }

            if (testManager != null)
                TempTestResults[completedComponent] = testManager;

            var cur = GetPlanIndexForAcademic(completedComponent);
            // A subject that isn't in the plan gives index -1 and so returns false. The next line
            // counts even if it's a non-academic leg.
            var hasNext = cur >= 0 && cur + 1 < PlanOrder.Count;
            return hasNext;
        }
        
        /// <summary>
        /// Advances to the next academic plan line after <paramref name="fromComponent"/> (skips legacy codes).
        /// </summary>
        public void AdvanceToNextComponent(TestSubject fromComponent)
        {
            var next = GetNextAcademicAfter(fromComponent);
            if (next == null)
            {
                if (GetPlanIndexForAcademic(fromComponent) == TotalComponents - 1)
                    CurrentComponentNumber = TotalComponents + 1;
                return;
            }
            var oldComponent = CurrentComponent;
            var oldNumber = CurrentComponentNumber;
            // CurrentComponentNumber skips over any non-academic legs in between, so it can jump
            // by more than one.
            CurrentComponentNumber = GetPlanIndexForAcademic(next.Value) + 1;
            CurrentComponent = next.Value;

            System.Diagnostics.Debug.WriteLine(
                $"Full ASTB: Advanced from {oldComponent} (#{oldNumber}) to {CurrentComponent} (#{CurrentComponentNumber})");
        }
        
        /// <summary>Next academic subject in the plan after the given component (skips legacy lines).</summary>
        public TestSubject? GetNextAcademicAfter(TestSubject afterComponent)
        {
            var cur = GetPlanIndexForAcademic(afterComponent);
            if (cur < 0)
                return null;
            for (var i = cur + 1; i < PlanOrder.Count; i++)
            {
                if (AstbRunPlanLoader.TryMapAcademicSubject(PlanOrder[i], out var s))
                    return s;
            }

            return null;
        }

        /// <summary>Next plan leg code after an academic subject (includes legacy non-academic rows).</summary>
        public string? GetNextPlanCodeAfterAcademic(TestSubject afterComponent)
        {
            var cur = GetPlanIndexForAcademic(afterComponent);
            // A subject not in the plan, or in the last line, returns null.
            if (cur < 0 || cur + 1 >= PlanOrder.Count)
                return null;
            return PlanOrder[cur + 1];
        }

        /// <summary>Same as <see cref="GetNextAcademicAfter"/>.</summary>
        public TestSubject? GetNextComponentAfter(TestSubject afterComponent) => GetNextAcademicAfter(afterComponent);

        /// <summary>Plan index (0-based) of the given academic subtest in the active plan, or -1.</summary>
        public int GetPlanIndexForAcademic(TestSubject subject)
        {
            for (var i = 0; i < PlanOrder.Count; i++)
            {
                // Only the first matching line is used; a subject listed twice always resolves to
                // its earlier index.
                if (AstbRunPlanLoader.TryMapAcademicSubject(PlanOrder[i], out var subj) && subj == subject)
                    return i;
            }

            return -1;
        }

        public TestSubject? GetPreviousComponent()
        {
            // CurrentComponentNumber is 1-based
            // To get previous component, we need CurrentComponentNumber - 1
            // If we're at component 1, there's no previous component

            if (CurrentComponentNumber <= 1)
            {
                return null; // No previous component (we're at first)
            }

            var prevComponentNumber = CurrentComponentNumber - 1; // 1-based
            var index = prevComponentNumber - 1; // 0-based list index

            // The previous line is the one just before the current number. If it's a non-academic
            // code this returns null rather than searching further back.
            if (index < 0 || index >= PlanOrder.Count)
                return null;

            // Previous TakeTest return: only produce a subject for academic rows (legacy codes skip).
            return AstbRunPlanLoader.TryMapAcademicSubject(PlanOrder[index], out var subj) ? subj : null;
        }

        public bool IsSequenceComplete()
        {
            // Check if current component number is beyond the total (1-based system)
            var isComplete = IsFullASTBActive && CurrentComponentNumber > TotalComponents;
            if (isComplete)
            {
                System.Diagnostics.Debug.WriteLine($"Full ASTB: Sequence complete! CurrentComponentNumber ({CurrentComponentNumber}) > TotalComponents ({TotalComponents})");
            }
            return isComplete;
        }
        
        /// <summary>
        /// Gets the 1-based plan number for a given component type, or 0 if it is not in the plan
        /// </summary>
        public int GetComponentNumber(TestSubject component)
        {
            var idx = GetPlanIndexForAcademic(component);
            return idx < 0 ? 0 : idx + 1;
        }
        
        /// <summary>
        /// Gets all temp test results for final batch storage
        /// </summary>
        public Dictionary<TestSubject, TestQuestionBankManager> GetAllTempResults()
        {
            // This is a shallow copy: changing the dictionary later leaves the caller's copy
            // alone, but the managers themselves are shared.
            return new Dictionary<TestSubject, TestQuestionBankManager>(TempTestResults);
        }
        
        /// <summary>
        /// Reset all state for a new session
        /// </summary>
        public void Reset()
        {
            IsFullASTBActive = false;
            Kind = FullRunKind.AcademicASTB;
            PresetKey = "acad";
            PlanOrder = Array.Empty<string>();
            SharedUUID = string.Empty;
            // Reset doesn't clear CurrentAttemptId or CurrentAttemptCode; only Exit and
            // ClearActiveAttempt clear them.
            CurrentComponentNumber = 1; // Start from 1, not 0
            CurrentComponent = TestSubject.MathKnowledgeSkills;
            CompletedComponents.Clear();
            _completedPlanCodes.Clear();
            TempTestResults.Clear();
            SessionStartTime = DateTime.Now;
        }
        
        /// <summary>
        /// Get current session information for debugging and display
        /// </summary>
        public Dictionary<string, object> GetSessionInfo()
        {
            return new Dictionary<string, object>
            {
                ["IsActive"] = IsFullASTBActive,
                ["Kind"] = Kind.ToString(),
                ["SharedUUID"] = SharedUUID,
                ["CurrentComponent"] = CurrentComponent.ToString(),
                ["CurrentComponentNumber"] = CurrentComponentNumber,
                ["TotalComponents"] = TotalComponents,
                ["CompletedCount"] = CompletedComponents.Count,
                ["CompletedComponents"] = string.Join(", ", CompletedComponents),
                ["SessionDuration"] = (DateTime.Now - SessionStartTime).ToString(@"mm\:ss"),
                ["IsComplete"] = IsSequenceComplete()
            };
        }
    }
}

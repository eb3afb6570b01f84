/*
 * Drives one full-mode run through its sections with a break after each. The order is Throttle,
 * Joystick, Combo, an optional ListeningCombo, and then EmergencyCombo, which goes straight to
 * Completed. A caller starts a session, then for each section records its result while the section
 * phase is still current, advances to the break, optionally records the break length and begins
 * the next section. BuildFinalDataIfCompleted returns data only while the session is still active,
 * so it must run before FinishSession.
 */
using System;
using System.Collections.Generic;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services
{
    public sealed class RCFullModeOrchestrator
    {
        /// <summary>
        /// Each slot stays null until its section's result is recorded in the current session.
        /// </summary>
        private RCFullModeSectionResult throttleSectionResult;
        private RCFullModeSectionResult joystickSectionResult;
        private RCFullModeSectionResult comboSectionResult;
        private RCFullModeSectionResult listeningSectionResult;
        private RCFullModeSectionResult emergencySectionResult;
        private bool includeListeningBlock;
        /// <summary>
        /// Only StartNewSession empties this list; CancelSession leaves it as it was.
        /// </summary>
        private readonly List<double> breakDurations = new();

        /// <summary>
        /// Starting at Completed makes CurrentBlockKind null, so recording results before any
        /// session is ignored.
        /// </summary>
        public RCFullModePhase CurrentPhase { get; private set; } = RCFullModePhase.Completed;
        public bool IsSessionActive { get; private set; }
        public bool IncludeListeningBlock => includeListeningBlock;
        public RCPreferredTargetEar ResolvedTargetEar { get; private set; } = RCPreferredTargetEar.Random;

        /// <summary>
        /// Break phases and Completed map to null, which marks "not inside a section".
        /// </summary>
        public RCFullBlockKind? CurrentBlockKind => CurrentPhase switch
        {
            RCFullModePhase.Throttle => RCFullBlockKind.Throttle,
            RCFullModePhase.Joystick => RCFullBlockKind.Joystick,
            RCFullModePhase.Combo => RCFullBlockKind.Combo,
            RCFullModePhase.ListeningCombo => RCFullBlockKind.ListeningCombo,
            RCFullModePhase.EmergencyCombo => RCFullBlockKind.EmergencyCombo,
            _ => null
        };

        /// <summary>
        /// The listening and emergency blocks both run in Combo mode.
        /// </summary>
        public RCTrainingMode? CurrentSectionMode => CurrentBlockKind switch
        {
            RCFullBlockKind.Throttle => RCTrainingMode.Throttle,
            RCFullBlockKind.Joystick => RCTrainingMode.Joystick,
            RCFullBlockKind.Combo => RCTrainingMode.Combo,
            RCFullBlockKind.ListeningCombo => RCTrainingMode.Combo,
            RCFullBlockKind.EmergencyCombo => RCTrainingMode.Combo,
            _ => null
        };

        public void StartNewSession(RCPreferredTargetEar selectedTargetEar, bool includeListeningBlockInRun)
        {
            IsSessionActive = true;
            includeListeningBlock = includeListeningBlockInRun;
            CurrentPhase = RCFullModePhase.Throttle;
            // A Random choice is resolved to a concrete ear once here and then stays fixed for the
            // whole session.
            ResolvedTargetEar = ResolveTargetEar(selectedTargetEar);
            breakDurations.Clear();

            throttleSectionResult = null;
            joystickSectionResult = null;
            comboSectionResult = null;
            listeningSectionResult = null;
            emergencySectionResult = null;
        }

        public void RecordCurrentSectionResult(RCGameData sectionData)
        {
            // Results arriving during a break or after completion are dropped.
            if (!IsSessionActive || CurrentSectionMode == null || CurrentBlockKind == null) return;

            var result = RCFullModeSectionResult.FromGameData(CurrentSectionMode.Value, sectionData);
            // A score equal to the block's threshold counts as a pass.
            result.Passed = result.Score >= RCFullProfile.GetPassThreshold(CurrentBlockKind.Value);

            // Recording again in the same phase overwrites the earlier result.
            switch (CurrentBlockKind.Value)
            {
                case RCFullBlockKind.Throttle:
                    throttleSectionResult = result;
                    break;
                case RCFullBlockKind.Joystick:
                    joystickSectionResult = result;
                    break;
                case RCFullBlockKind.Combo:
                    comboSectionResult = result;
                    break;
                case RCFullBlockKind.ListeningCombo:
                    listeningSectionResult = result;
                    break;
                case RCFullBlockKind.EmergencyCombo:
                    emergencySectionResult = result;
                    break;
            }
        }

        /// <summary>
        /// Call this only after recording the section, because once in a break phase the record
        /// method ignores input. Break and Completed phases stay unchanged.
        /// </summary>
        public RCFullModePhase AdvancePhaseAfterSectionCompletion()
        {
            if (!IsSessionActive) return CurrentPhase;

            CurrentPhase = CurrentPhase switch
            {
                RCFullModePhase.Throttle => RCFullModePhase.BreakAfterThrottle,
                RCFullModePhase.Joystick => RCFullModePhase.BreakAfterJoystick,
                RCFullModePhase.Combo => RCFullModePhase.BreakAfterCombo,
                RCFullModePhase.ListeningCombo => RCFullModePhase.BreakAfterListening,
                RCFullModePhase.EmergencyCombo => RCFullModePhase.Completed,
                _ => CurrentPhase
            };
            return CurrentPhase;
        }

        public RCFullModePhase BeginNextSectionFromBreak()
        {
            if (!IsSessionActive) return CurrentPhase;

            // Only the step after Combo depends on the listening flag; it skips straight to
            // EmergencyCombo when the block is excluded.
            CurrentPhase = CurrentPhase switch
            {
                RCFullModePhase.BreakAfterThrottle => RCFullModePhase.Joystick,
                RCFullModePhase.BreakAfterJoystick => RCFullModePhase.Combo,
                RCFullModePhase.BreakAfterCombo => includeListeningBlock ? RCFullModePhase.ListeningCombo : RCFullModePhase.EmergencyCombo,
                RCFullModePhase.BreakAfterListening => RCFullModePhase.EmergencyCombo,
                _ => CurrentPhase
            };
            return CurrentPhase;
        }

        /// <summary>
        /// Returns the break's ordinal and the block that follows it. Without the listening block
        /// there are only three breaks, so number 4 appears only with it. Any non-break phase falls
        /// back to (1, Joystick).
        /// </summary>
        public (int Number, RCFullBlockKind Kind) GetBreakDisplayInfo(RCFullModePhase breakPhase)
        {
            return breakPhase switch
            {
                RCFullModePhase.BreakAfterThrottle => (1, RCFullBlockKind.Joystick),
                RCFullModePhase.BreakAfterJoystick => (2, RCFullBlockKind.Combo),
                RCFullModePhase.BreakAfterCombo => includeListeningBlock ? (3, RCFullBlockKind.ListeningCombo) : (3, RCFullBlockKind.EmergencyCombo),
                RCFullModePhase.BreakAfterListening => (4, RCFullBlockKind.EmergencyCombo),
                _ => (1, RCFullBlockKind.Joystick)
            };
        }

        public void RecordBreakDuration(double seconds)
        {
            // Negative values are clamped, so -2.5 is stored as 0.
            breakDurations.Add(Math.Max(0, seconds));
        }

        public RCFullModeData BuildFinalDataIfCompleted()
        {
            // Both checks depend on state that FinishSession changes, so calling this after
            // FinishSession always yields null.
            if (!IsSessionActive || CurrentPhase != RCFullModePhase.Completed) return null;
            if (throttleSectionResult == null || joystickSectionResult == null || comboSectionResult == null) return null;
            // The listening result is required only when that block was part of the run.
            if (includeListeningBlock && listeningSectionResult == null) return null;
            if (emergencySectionResult == null) return null;

            return RCFullModeData.Create(
                throttleSectionResult,
                joystickSectionResult,
                comboSectionResult,
                listeningSectionResult ?? new RCFullModeSectionResult(),
                emergencySectionResult,
                includeListeningBlock,
                new List<double>(breakDurations)
            );
        }

        /// <summary>
        /// Unlike CancelSession, this keeps the recorded results and the resolved ear.
        /// </summary>
        public void FinishSession()
        {
            IsSessionActive = false;
            CurrentPhase = RCFullModePhase.Completed;
        }

        public void CancelSession()
        {
            IsSessionActive = false;
            CurrentPhase = RCFullModePhase.Completed;
            includeListeningBlock = false;
            ResolvedTargetEar = RCPreferredTargetEar.Random;

            throttleSectionResult = null;
            joystickSectionResult = null;
            comboSectionResult = null;
            listeningSectionResult = null;
            emergencySectionResult = null;
        }

        private static RCPreferredTargetEar ResolveTargetEar(RCPreferredTargetEar selectedTargetEar)
        {
            if (selectedTargetEar == RCPreferredTargetEar.Random)
            {
                // Next(2) returns 0 or 1, so each ear is picked with roughly equal chance.
                return Random.Shared.Next(2) != 0 ? RCPreferredTargetEar.Right : RCPreferredTargetEar.Left;
            }
            return selectedTargetEar;
        }
    }
}

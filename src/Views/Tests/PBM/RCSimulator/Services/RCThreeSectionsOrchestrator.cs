/*
 * Drives a three-section run through Throttle, Joystick and Combo, with a break after the first
 * two and Combo leading straight to Completed. For each section a caller records the result while
 * that section's phase is current, then advances. From a break, the caller begins the next
 * section. Unlike the full-mode flow, there are no pass thresholds, break durations or optional
 * blocks. Final data is built only while the session is still active and all three results exist,
 * so it must be requested before FinishSession.
 */
using System;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.RCSimulator.Services
{
    public sealed class RCThreeSectionsOrchestrator
    {
        private RCThreeSectionsSectionResult throttleSectionResult;
        private RCThreeSectionsSectionResult joystickSectionResult;
        private RCThreeSectionsSectionResult comboSectionResult;

        /// <summary>
        /// Starting at Completed keeps CurrentSectionMode null until a session starts, so early
        /// results are ignored.
        /// </summary>
        public RCThreeSectionsPhase CurrentPhase { get; private set; } = RCThreeSectionsPhase.Completed;
        public bool IsSessionActive { get; private set; }
        public RCPreferredTargetEar ResolvedTargetEar { get; private set; } = RCPreferredTargetEar.Random;

        /// <summary>
        /// Break phases and Completed map to null.
        /// </summary>
        public RCTrainingMode? CurrentSectionMode => CurrentPhase switch
        {
            RCThreeSectionsPhase.Throttle => RCTrainingMode.Throttle,
            RCThreeSectionsPhase.Joystick => RCTrainingMode.Joystick,
            RCThreeSectionsPhase.Combo => RCTrainingMode.Combo,
            _ => null
        };

        public void StartNewSession(RCPreferredTargetEar selectedTargetEar)
        {
            IsSessionActive = true;
            CurrentPhase = RCThreeSectionsPhase.Throttle;
            ResolvedTargetEar = ResolveTargetEar(selectedTargetEar);

            throttleSectionResult = null;
            joystickSectionResult = null;
            comboSectionResult = null;
        }

        public void RecordCurrentSectionResult(RCGameData sectionData)
        {
            // Results arriving during a break or after completion are dropped.
            if (!IsSessionActive || CurrentSectionMode == null) return;

            var result = RCThreeSectionsSectionResult.FromGameData(CurrentSectionMode.Value, sectionData);

            // Recording again in the same section replaces the earlier result.
            switch (CurrentPhase)
            {
                case RCThreeSectionsPhase.Throttle:
                    throttleSectionResult = result;
                    break;
                case RCThreeSectionsPhase.Joystick:
                    joystickSectionResult = result;
                    break;
                case RCThreeSectionsPhase.Combo:
                    comboSectionResult = result;
                    break;
            }
        }

        /// <summary>
        /// Must follow the record call for the section, because break phases reject results. Break
        /// and Completed phases stay unchanged.
        /// </summary>
        public RCThreeSectionsPhase AdvancePhaseAfterSectionCompletion()
        {
            if (!IsSessionActive) return CurrentPhase;

            CurrentPhase = CurrentPhase switch
            {
                RCThreeSectionsPhase.Throttle => RCThreeSectionsPhase.BreakAfterThrottle,
                RCThreeSectionsPhase.Joystick => RCThreeSectionsPhase.BreakAfterJoystick,
                RCThreeSectionsPhase.Combo => RCThreeSectionsPhase.Completed,
                _ => CurrentPhase
            };
            return CurrentPhase;
        }

        public RCThreeSectionsPhase BeginNextSectionFromBreak()
        {
            if (!IsSessionActive) return CurrentPhase;

            // BreakAfterJoystick always leads to Combo; no other phases follow.
            CurrentPhase = CurrentPhase switch
            {
                RCThreeSectionsPhase.BreakAfterThrottle => RCThreeSectionsPhase.Joystick,
                RCThreeSectionsPhase.BreakAfterJoystick => RCThreeSectionsPhase.Combo,
                _ => CurrentPhase
            };
            return CurrentPhase;
        }

        public RCThreeSectionsModeData BuildFinalDataIfCompleted()
        {
            // FinishSession clears IsSessionActive, so after it this returns null.
            if (!IsSessionActive || CurrentPhase != RCThreeSectionsPhase.Completed) return null;
            if (throttleSectionResult == null || joystickSectionResult == null || comboSectionResult == null) return null;

            return RCThreeSectionsModeData.Create(throttleSectionResult, joystickSectionResult, comboSectionResult);
        }

        /// <summary>
        /// The recorded results and the resolved ear are kept; only CancelSession clears them.
        /// </summary>
        public void FinishSession()
        {
            IsSessionActive = false;
            CurrentPhase = RCThreeSectionsPhase.Completed;
        }

        public void CancelSession()
        {
            IsSessionActive = false;
            CurrentPhase = RCThreeSectionsPhase.Completed;
            // Restores the Random default so no resolved ear carries over.
            ResolvedTargetEar = RCPreferredTargetEar.Random;

            throttleSectionResult = null;
            joystickSectionResult = null;
            comboSectionResult = null;
        }

        private static RCPreferredTargetEar ResolveTargetEar(RCPreferredTargetEar selectedTargetEar)
        {
            if (selectedTargetEar == RCPreferredTargetEar.Random)
            {
                // Next(2) returns 0 or 1, so Right and Left are about equally likely.
                return Random.Shared.Next(2) != 0 ? RCPreferredTargetEar.Right : RCPreferredTargetEar.Left;
            }
            return selectedTargetEar;
        }
    }
}

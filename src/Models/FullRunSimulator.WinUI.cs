/*
 * Carries the identity of one simulator leg in a run and makes sure that leg reports its end at
 * most once. The context stores the plan code, session, preset, component index, attempt id and
 * optional launch token, and holds a completion callback and an exit callback. Whichever of
 * ReportCompleted or ReportExit runs first sets the shared reported flag and invokes its callback;
 * any later report is ignored. TryFromCode maps a plan code, ignoring case, to a simulator kind.
 */
using System;

namespace QuadeLia.Models
{
    public sealed record FullRunSimulatorOutcome(FullRunSimulatorKind Kind, string ResultId, bool Saved);

    public sealed class FullRunSimulatorContext
    {
        private readonly Action<FullRunSimulatorOutcome>? _completed;
        private readonly Action? _exited;
        /// <summary>
        /// One-shot flag shared by both report methods; once set it is never cleared, so IsActive
        /// stays false from then on.
        /// </summary>
        private bool _reported;

        public FullRunSimulatorContext(
            FullRunSimulatorKind kind,
            string code,
            string sessionId,
            string presetKey,
            int componentIndex,
            Action<FullRunSimulatorOutcome>? completed,
            Action? exited,
            string? attemptId = null,
            FullRunLaunchToken? launchToken = null)
        {
            Kind = kind;
            Code = code;
            SessionId = sessionId;
            PresetKey = presetKey;
            ComponentIndex = componentIndex;
            // A missing attempt id becomes an empty string, so AttemptId is never null.
            AttemptId = attemptId ?? string.Empty;
            LaunchToken = launchToken;
            _completed = completed;
            _exited = exited;
        }

        public FullRunSimulatorKind Kind { get; }

        public string Code { get; }

        public string SessionId { get; }

        public string PresetKey { get; }

        public int ComponentIndex { get; }

        /// <summary>Stable id for exactly one component attempt.</summary>
        public string AttemptId { get; }

        /// <summary>Optional launch token; v2 only. Null for active v1 runs.</summary>
        public FullRunLaunchToken? LaunchToken { get; }

        public bool IsActive => !_reported;

        public void ReportCompleted(string resultId, bool saved)
        {
            if (_reported)
            {
                return;
            }

            // The flag is set before the callback runs, so a report made from inside the callback
            // is ignored.
            _reported = true;
            // A null result id is passed on as an empty string; with no callback, the call still
            // ends the context.
            _completed?.Invoke(new FullRunSimulatorOutcome(Kind, resultId ?? string.Empty, saved));
        }

        public void ReportExit()
        {
            if (_reported)
            {
                return;
            }

            _reported = true;
            _exited?.Invoke();
        }
    }

    public static class FullRunSimulators
    {
        public static bool TryFromCode(string? code, out FullRunSimulatorKind kind)
        {
            // Null falls through to default; upper-casing lets "uav" match "UAV".
            switch (code?.ToUpperInvariant())
            {
                case "UAV":
                    kind = FullRunSimulatorKind.UAV;
                    return true;
                case "TI":
                    kind = FullRunSimulatorKind.TI;
                    return true;
                case "DLT":
                    kind = FullRunSimulatorKind.DLT;
                    return true;
                case "RC":
                    kind = FullRunSimulatorKind.RC;
                    return true;
                case "ACT":
                    kind = FullRunSimulatorKind.ACT;
                    return true;
                default:
                    // The out value must be assigned even on failure, so UAV here means nothing
                    // unless the method returns true.
                    kind = FullRunSimulatorKind.UAV;
                    return false;
            }
        }
    }
}

/*
 * Holds one dichotic listening test result and turns its numbers into display text and pass/fail
 * colour strings. Scores, time and settings are plain settable properties. ApplyFullModePayload
 * fills the per-ear scores and the pass threshold from JSON, and the ear colours read that
 * threshold, so they reflect a payload only after it has been applied.
 */
using System;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Models
{
    public class DichoticListeningTestData
    {
        public Guid TestUUID { get; set; } = Guid.NewGuid();
        public DateTime? DateTaken { get; set; } = DateTime.Now;
        public double ScorePercentage { get; set; }
        public double TimeUsed { get; set; }
        public bool IsVoiceSpeedEasy { get; set; }
        public bool SoundIntervalEasy { get; set; }
        public double? SoundInterval { get; set; }
        public bool IsFullTrainingMode { get; set; }
        public double? LeftEarScorePercent { get; set; }
        public double? RightEarScorePercent { get; set; }

        public string CardTitle => IsFullTrainingMode ? "Dichotic Listening Test - FULL" : "Dichotic Listening Test";

        public string FormattedLeftEarPercentage
            => LeftEarScorePercent.HasValue ? $"{LeftEarScorePercent.Value:F0}%" : "—";

        public string FormattedRightEarPercentage
            => RightEarScorePercent.HasValue ? $"{RightEarScorePercent.Value:F0}%" : "—";

        public string LeftEarScoreColorHex => EarScoreColorHex(LeftEarScorePercent);

        public string RightEarScoreColorHex => EarScoreColorHex(RightEarScorePercent);

        /// <summary>
        /// Returns the passing colour only when a score exists and reaches PassThreshold. A null
        /// score, as left by a payload that does not parse, gets the failing colour.
        /// </summary>
        private string EarScoreColorHex(double? earScorePercent)
        {
            if (earScorePercent.HasValue && earScorePercent.Value >= PassThreshold)
            {
                return "#3FD000";
            }
            return "#C91600";
        }

        public int PassThreshold { get; set; } = 80;

        /// <summary>
        /// Populates per-ear score properties from a raw full-mode payload JSON string.
        /// Resets values to null for non-FULL mode payloads, preserving backward compatibility.
        /// </summary>
        public void ApplyFullModePayload(string fullModeDataJson)
        {
            // Resetting first means a failed parse leaves no score from an earlier call and
            // restores the default threshold of 80.
            LeftEarScorePercent = null;
            RightEarScorePercent = null;
            PassThreshold = 80;

            if (!DLTFullModePayload.TryParseJson(fullModeDataJson, out var payload, out _))
            {
                return;
            }

            // A payload threshold of zero or below is ignored, keeping 80.
            if (payload.PassThreshold > 0)
            {
                PassThreshold = payload.PassThreshold;
            }

            LeftEarScorePercent = payload.LeftEar.Score;
            RightEarScorePercent = payload.RightEar.Score;
        }

        public string ScoreColorHex
        {
            get
            {
                // Compares with a fixed 80, not PassThreshold, so a payload threshold changes only
                // the ear colours. A score of 79.6 displays as "80%" through F0 rounding, yet it
                // gets the failing colour.
                if (ScorePercentage >= 80)
                {
                    return "#3FD000"; // Green for passing
                }
                
                return "#C91600"; // Red for failing
            }
        }

        public string VoiceAudioText => $"Voice Audio:\n{(IsVoiceSpeedEasy ? "Slow" : "Fast")}";

        /// <summary>
        /// Constant patterns match exact double values, so a value such as 0.75 falls to the
        /// default and reads 2.0 sec.
        /// </summary>
        public string SoundIntervalText => SoundInterval switch
        {
            0.1 => "Sound Interval Setting:\n0.1 sec",
            0.25 => "Sound Interval Setting:\n0.25 sec",
            0.5 => "Sound Interval Setting:\n0.5 sec",
            1.0 => "Sound Interval Setting:\n1.0 sec",
            null => SoundIntervalEasy ? "Sound Interval Setting:\n2.0 sec" : "Sound Interval Setting:\n1.0 sec",
            _ => "Sound Interval Setting:\n2.0 sec"
        };

        public string FormattedTime
        {
            get
            {
                var timeSpan = TimeSpan.FromSeconds(TimeUsed);
                // Only the minutes and seconds parts are shown: 3725 seconds is 1 h 2 min 5 s and
                // formats as "02:05". Fractional seconds are dropped.
                return $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
            }
        }

        public string FormattedPercentage => $"{ScorePercentage:F0}%";
    }
}

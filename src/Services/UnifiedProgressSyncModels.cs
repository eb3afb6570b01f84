/*
 * Turns UAV session results into Firestore-ready dictionaries and supplies shared helpers that the
 * sync models use for ids, subject codes, sync metadata and UTC times. A session serializes each
 * target through the target's own ToFirestoreDictionary and its metadata through SyncMetadata.
 * Every date passes through ToUtcDateTime before it is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Services
{
    public sealed class UnifiedUAVSession
    {
        public string DocumentId { get; set; } = string.Empty;
        public Guid SessionUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public List<UnifiedUAVTarget> Targets { get; set; } = new List<UnifiedUAVTarget>();
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            // A null DocumentId is written as an empty string, so the key is present on every
            // session.
            return new Dictionary<string, object>
            {
                ["documentId"] = DocumentId ?? string.Empty,
                ["sessionUUID"] = SessionUUID.ToString(),
                ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
                ["targets"] = Targets.Select(target => target.ToFirestoreDictionary()).ToList(),
                ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
            };
        }
    }

    public sealed class UnifiedUAVTarget
    {
        public Guid? TestUUID { get; set; }
        public DateTime? DateTaken { get; set; }
        public bool CorrectTarget { get; set; }
        public double ReactionTime { get; set; }
        public int Offset { get; set; }
        public int AircraftDirection { get; set; }
        public int RequestedTarget { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var payload = new Dictionary<string, object>
            {
                ["correctTarget"] = CorrectTarget,
                ["reactionTime"] = ReactionTime,
                ["offset"] = Offset,
                ["aircraftDirection"] = AircraftDirection,
                ["requestedTarget"] = RequestedTarget
            };

            // Unset optional fields are left out of the payload rather than written as null.
            if (TestUUID.HasValue)
            {
                payload["testUUID"] = TestUUID.Value.ToString();
            }

            if (DateTaken.HasValue)
            {
                payload["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken.Value);
            }

            return payload;
        }
    }

    public static class ProgressSyncModelHelpers
    {
        /// <summary>
        /// Trims the title, lowercases it, keeps letters and digits, turns separators into
        /// underscores and drops everything else. For example, "  Intro to Math-Skills! " becomes
        /// "intro_to_math_skills".
        /// </summary>
        public static string NormalizedLessonId(string lessonTitle)
        {
            var normalized = (lessonTitle ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "lesson";
            }

            var chars = new List<char>(normalized.Length);
            foreach (var ch in normalized)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
                if (char.IsLetterOrDigit(ch))
                {
                    chars.Add(ch);
                }
                else if (ch == ' ' || ch == '-' || ch == '_')
                {
                    chars.Add('_');
                }
            }

            var result = new string(chars.ToArray());
            // Repeats until no doubled underscore is left, so "a -- b" goes from "a____b" to
            // "a_b".
            while (result.Contains("__", StringComparison.Ordinal))
            {
                result = result.Replace("__", "_", StringComparison.Ordinal);
            }

            result = result.Trim('_');
            // Input made only of dropped characters or separators, such as "!!!" or "___", falls
            // back to "lesson".
            return string.IsNullOrWhiteSpace(result) ? "lesson" : result;
        }

        public static string SanitizedFirestoreId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // Firestore treats '/' as a path separator, so "a/b" becomes "a-b" to stay a single
            // document id.
            return raw.Replace('/', '-');
        }

        public static string ToCloudSubjectValue(Subject subject)
        {
            // Must stay the exact inverse of ParseCloudSubjectValue; any unmapped subject is sent
            // as "overview".
            return subject switch
            {
                Subject.Overview => "overview",
                Subject.MathSkills => "mathSkills",
                Subject.ReadingComprehension => "readingComprehension",
                Subject.MechanicalComprehension => "mechanicalComprehension",
                Subject.AviationAndNauticalInformation => "aviationAndNauticalInformation",
                Subject.NAFTI => "NAFTI",
                Subject.PerformanceBasedMeasuresBattery => "performanceBasedMeasuresBattery",
                Subject.BIRV => "BIRV",
                _ => "overview"
            };
        }

        public static Subject ParseCloudSubjectValue(string subjectRaw)
        {
            if (string.IsNullOrWhiteSpace(subjectRaw))
            {
                return Subject.Overview;
            }

            // Matching is case-sensitive after trimming, so "MathSkills" or any unknown value
            // parses as Subject.Overview.
            return subjectRaw.Trim() switch
            {
                "overview" => Subject.Overview,
                "mathSkills" => Subject.MathSkills,
                "readingComprehension" => Subject.ReadingComprehension,
                "mechanicalComprehension" => Subject.MechanicalComprehension,
                "aviationAndNauticalInformation" => Subject.AviationAndNauticalInformation,
                "NAFTI" => Subject.NAFTI,
                "performanceBasedMeasuresBattery" => Subject.PerformanceBasedMeasuresBattery,
                "BIRV" => Subject.BIRV,
                _ => Subject.Overview
            };
        }

        /// <summary>
        /// Both timestamps are stored in UTC; SyncedAt starts as null and Version as 1, and the
        /// device id comes from UserDocumentService.
        /// </summary>
        public static SyncMetadata CreateWindowsSyncMetadata(DateTime createdAt, DateTime modifiedAt)
        {
            return new SyncMetadata
            {
                CreatedAt = ToUtcDateTime(createdAt),
                ModifiedAt = ToUtcDateTime(modifiedAt),
                SyncedAt = null,
                SourceDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                SourcePlatform = SyncPlatform.Windows,
                Version = 1
            };
        }

        public static DateTime ToUtcDateTime(DateTime dateTime)
        {
            // An Unspecified time is read as local. For example, 10:00 Unspecified on a UTC+2
            // machine becomes 08:00 UTC, and a value already in UTC is returned unchanged.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            }

            return dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
        }
    }
}

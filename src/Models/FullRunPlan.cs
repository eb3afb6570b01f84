/*
 * Fixes the academic component order for the two full-run kinds and builds the user-facing text
 * around it: overview copy, saved and lost messages, progress-card titles and dates, and
 * per-subject codes, labels, times and descriptions. There are two parallel paths. Kind-based
 * methods read the static TestSubject arrays below. Preset-based methods take codes from
 * AstbRunPlanLoader.PresetOrder, filtered to academic entries, and names from DisplayNameForCode.
 * Both paths clamp the completed count and share JoinNames for lists. Nothing is mutable apart
 * from what callers pass in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Full-run subtest order and the display copy around it.
    /// </summary>
    public static class FullRunPlan
    {
        /// <summary>Full Test component order for Full ASTB or the shortened Full OAR.</summary>
        public static IReadOnlyList<TestSubject> Components(FullRunKind kind) =>
            kind == FullRunKind.AcademicOAR
                ? AcademicOarComponents
                : AcademicAstbComponents;
        /// <summary>Setup-card copy for the academic full run.</summary>
        public static string OverviewDescription(FullRunKind kind) =>
            kind == FullRunKind.AcademicOAR
                ? "The Officer Aptitude Rating is the shortened ASTB, taken by people applying to Navy, Marine Corps and Coast Guard programs that are not aviation.\n\nIt is the same Math Skills, Reading Comprehension and Mechanical Comprehension subtests you have already been practicing, run back to back and without the aviation section.\n\nYou can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Continue your test under Full Tests in User Progress. Your score report covers all three subtests."
                : "Runs the MST, RCT, MCT, and ANIT back to back. You can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Your score report covers all four subtests.";
        /// <summary>Overview copy for the given preset.</summary>
        public static string OverviewDescriptionForPreset(FullRunKind kind, string presetKey) =>
            FullAstbPretestOverviewCopy.OverviewDescription(kind, presetKey);
        /// <summary>
        /// Returns an empty string rather than a sentence with a blank name when the code has no
        /// display name.
        /// </summary>
        public static string SavedLineForCode(string code)
        {
            var name = Services.AstbRunPlanLoader.DisplayNameForCode(code);
            return string.IsNullOrWhiteSpace(name) ? string.Empty : $"{name} is saved on this device.";
        }

        /// <summary>
        /// The count is clamped inside SavedAcademicNames, so zero or a negative count yields an
        /// empty string. Two saved names are joined with "and" and take "are".
        /// </summary>
        public static string SavedLineForPreset(string? presetKey, int completedAcademicCount)
        {
            var names = SavedAcademicNames(presetKey, completedAcademicCount);
            if (names.Count == 0) return string.Empty;
            var verb = names.Count == 1 ? "is" : "are";
            return $"{JoinNames(names)} {verb} saved on this device.";
        }

        /// <summary>
        /// The completed count doubles as the index of the section in progress. For example, 1
        /// completed with three academic codes makes codes[1] active.
        /// </summary>
        public static string SavedLostMessageForPreset(string? presetKey, int completedAcademicCount)
        {
            var codes = AcademicCodesForPreset(presetKey);
            var names = SavedAcademicNames(presetKey, completedAcademicCount);
            // A negative count, or one at or past the end of the preset's academic codes, leaves
            // no active section, so only the saved list and the retake hint are shown.
            var activeCode = completedAcademicCount >= 0 && completedAcademicCount < codes.Count
                ? codes[completedAcademicCount]
                : null;
            var activeName = activeCode is null
                ? null
                : Services.AstbRunPlanLoader.DisplayNameForCode(activeCode);
            const string retakeHint = "Continue later from Full Test Scores in User Progress, or start again from Tests.";

            // This is checked before the active section. With 0 completed, the nothing-saved text
            // is returned even though codes[0] would be the active section.
            if (names.Count == 0)
                return "Nothing has been saved yet. Leaving ends this test. You can start again from Tests.";
            var list = JoinNames(names);
            var verb = names.Count == 1 ? "is" : "are";
            if (activeName is null)
                return $"{list} {verb} saved on this device. {retakeHint}";
            return $"{list} {verb} saved on this device. Only {activeName}, the section in progress, will restart when you return. {retakeHint}";
        }

      /// <summary>Academic component codes of the preset, in run order.</summary>
        public static List<string> AcademicCodesForPreset(string? presetKey) =>
            Services.AstbRunPlanLoader.PresetOrder(presetKey)
                .Where(Services.AstbRunPlanLoader.IsAcademic)
                .Select(c => c.Code)
                .ToList();

        /// <summary>
        /// Clamps to the range 0 to codes.Count so Take gets a sensible count; e.g. 7 with three
        /// codes keeps all three, and -1 keeps none.
        /// </summary>
        private static List<string> SavedAcademicNames(string? presetKey, int completedAcademicCount)
        {
            var codes = AcademicCodesForPreset(presetKey);
            var count = Math.Max(0, Math.Min(completedAcademicCount, codes.Count));
            return codes.Take(count)
                .Select(Services.AstbRunPlanLoader.DisplayNameForCode)
                .ToList();
        }

        /// <summary>
        /// Mirrors SavedLostMessageForPreset but uses the fixed Components arrays and the short
        /// DisplayName labels. For example, AcademicASTB with 2 completed gives "Math and Reading
        /// are saved on this device. Only Mechanical, the section in progress, will restart when
        /// you return." followed by the hint.
        /// </summary>
        public static string SavedLostMessage(FullRunKind kind, int completedCount)
        {
            var components = Components(kind);
            var names = components
                .Take(Math.Max(0, Math.Min(completedCount, components.Count)))
                .Select(DisplayName)
                .ToList();
            TestSubject? active = completedCount >= 0 && completedCount < components.Count
                ? components[completedCount]
                : null;
            const string retakeHint = "Continue later from Full Test Scores in User Progress, or start again from Tests.";
            if (names.Count == 0)
                return "Nothing has been saved yet. Leaving ends this test. You can start again from Tests.";
            var list = JoinNames(names);
            var verb = names.Count == 1 ? "is" : "are";
            if (active is null)
                return $"{list} {verb} saved on this device. {retakeHint}";
            return $"{list} {verb} saved on this device. Only {DisplayName(active.Value)}, the section in progress, will restart when you return. {retakeHint}";
        }

        /// <summary>
        /// Expects at least one name; both callers return earlier when the list is empty. Three or
        /// more names get commas and a final "and" with no comma before it, e.g. "Math, Reading and
        /// Mechanical".
        /// </summary>
        private static string JoinNames(IReadOnlyList<string> names)
        {
            if (names.Count == 1) return names[0];
            if (names.Count == 2) return $"{names[0]} and {names[1]}";
            return $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}";
        }
        /// <summary>
        /// This order drives ComponentNumber, ComponentsSequence and the in-progress index in
        /// SavedLostMessage, so reordering it changes all three.
        /// </summary>
        public static readonly IReadOnlyList<TestSubject> AcademicAstbComponents = new[]
        {
            TestSubject.MathKnowledgeSkills,
            TestSubject.ReadingComprehension,
            TestSubject.MechanicalComprehension,
            TestSubject.AviationNauticalInformation
        };

        /// <summary>
        /// The OAR list is the ASTB list without ANIT, so the first three components keep the same
        /// numbers in both kinds.
        /// </summary>
        public static readonly IReadOnlyList<TestSubject> AcademicOarComponents = new[]
        {
            TestSubject.MathKnowledgeSkills,
            TestSubject.ReadingComprehension,
            TestSubject.MechanicalComprehension
        };

        /// <summary>
        /// Any subject other than FullOAR maps to AcademicASTB, including component subjects such
        /// as MathKnowledgeSkills.
        /// </summary>
        public static FullRunKind KindForRunSubject(TestSubject subject) =>
            subject == TestSubject.FullOAR ? FullRunKind.AcademicOAR : FullRunKind.AcademicASTB;

        public static TestSubject RunSubject(FullRunKind kind) =>
            kind == FullRunKind.AcademicOAR ? TestSubject.FullOAR : TestSubject.FullASTB;

        public static string Title(FullRunKind kind) =>
            kind == FullRunKind.AcademicOAR ? "Full OAR" : "Full ASTB";

        /// <summary>Bold line at top of Full Test user progress card.</summary>
        public static string UserProgressCardBoldPrefix(FullRunKind kind) =>
            kind == FullRunKind.AcademicOAR ? "Full OAR Test" : "Full ASTB Test";

        /// <summary>
        /// The run preset choice rides in the full-run card's name, after a hyphen.
        /// OAR stays untouched. Returns "" when the preset has no label.
        /// </summary>
        public static string UserProgressCardTitleSuffix(FullRunKind kind, string? presetKey)
        {
            // The OAR card never gets a suffix, whatever preset key is passed.
            if (kind == FullRunKind.AcademicOAR)
                return string.Empty;
            var label = Services.AstbRunPlanLoader.ChoiceLabel(presetKey);
            return string.IsNullOrWhiteSpace(label) ? string.Empty : $" - {label}";
        }
        /// <summary>
        /// Earliest section date; DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime UserProgressCardDate(IEnumerable<DateTime> sectionDates)
        {
            // The separate flag tells an empty sequence apart from one whose earliest date really
            // is DateTime.MaxValue. Null and empty input both return DateTime.MinValue.
            var any = false;
            var first = DateTime.MaxValue;
            if (sectionDates != null)
            {
                foreach (var d in sectionDates)
                {
                    if (d < first)
                        first = d;
                    any = true;
                }
            }

            return any ? first : DateTime.MinValue;
        }
        /// <summary>
        /// Newest section date, or null when there is none.
        /// </summary>
        public static DateTime? LatestAcademicDate(IEnumerable<DateTime> sectionDates)
        {
            // Starting from null makes the first date always taken; null or empty input returns
            // null.
            DateTime? latest = null;
            if (sectionDates != null)
            {
                foreach (var d in sectionDates)
                {
                    if (!latest.HasValue || d > latest.Value)
                        latest = d;
                }
            }
            return latest;
        }

        /// <summary>Title card date segment only: "Mon dd, yyyy at h:mm AM/PM".</summary>
        public static string FormatUserProgressCardDate(DateTime date)
        {
            // The fixed en-US culture keeps month abbreviations and AM/PM in English on any
            // device. The day is padded to two digits and the hour is not.
            var culture = CultureInfo.GetCultureInfo("en-US");
            return date.ToString("MMM dd, yyyy 'at' h:mm tt", culture);
        }

        /// <summary>
        /// Subjects outside the four components give an empty code; ComponentsSequence only ever
        /// passes listed components.
        /// </summary>
        public static string Code(TestSubject subject) =>
            subject switch
            {
                TestSubject.MathKnowledgeSkills => "MST",
                TestSubject.ReadingComprehension => "RCT",
                TestSubject.MechanicalComprehension => "MCT",
                TestSubject.AviationNauticalInformation => "ANIT",
                _ => string.Empty
            };

        /// <summary>Short label for Full ASTB section chips and status lines.</summary>
        public static string DisplayName(TestSubject subject) =>
            subject switch
            {
                TestSubject.MathKnowledgeSkills => "Math",
                TestSubject.ReadingComprehension => "Reading",
                TestSubject.MechanicalComprehension => "Mechanical",
                TestSubject.AviationNauticalInformation => "Aviation",
                _ => "Test"
            };

        public static string ComponentTitle(TestSubject subject) =>
            subject switch
            {
                TestSubject.MathKnowledgeSkills => "Math Skills Test (MST)",
                TestSubject.ReadingComprehension => "Reading Comprehension Test (RCT)",
                TestSubject.MechanicalComprehension => "Mechanical Comprehension Test (MCT)",
                TestSubject.AviationNauticalInformation => "Aviation & Nautical Information Test (ANIT)",
                _ => "Test Component"
            };

        /// <summary>
        /// Each of these per-subject switches falls back to generic text for subjects outside the
        /// four components.
        /// </summary>
        public static string EstimatedTime(TestSubject subject) =>
            subject switch
            {
                TestSubject.MathKnowledgeSkills => "35-40 minutes",
                TestSubject.ReadingComprehension => "25-30 minutes",
                TestSubject.MechanicalComprehension => "10-15 minutes",
                TestSubject.AviationNauticalInformation => "10-15 minutes",
                _ => "15-20 minutes"
            };

        public static string Description(TestSubject subject) =>
            subject switch
            {
                TestSubject.MathKnowledgeSkills => "Evaluates college-level mathematical concepts including arithmetic operations, algebra, geometry, word problems, fractions, exponents, and calculations of angles, areas, and related mathematical principles.",
                TestSubject.ReadingComprehension => "Measures ability to comprehend and interpret technical and academic passages, identify main ideas, and draw conclusions from written materials essential for processing aviation documentation.",
                TestSubject.MechanicalComprehension => "Assesses understanding of physics principles related to liquids, gases, pressure, velocity, engines, electricity, gears, weight distribution, and operation of simple machines.",
                TestSubject.AviationNauticalInformation => "Tests knowledge of aircraft components, aerodynamics, instrumentation, flight rules, aviation history, nautical terminology, and general carrier operations.",
                _ => "This component will test essential skills required for aviation training."
            };

        /// <summary>
        /// For example, AcademicOAR gives "MST → RCT → MCT".
        /// </summary>
        public static string ComponentsSequence(FullRunKind kind) =>
            string.Join(" → ", Components(kind).Select(Code));

        /// <summary>
        /// The number is 1-based and is 0 when the subject is not in that kind's list, e.g.
        /// AviationNauticalInformation under AcademicOAR gives 0.
        /// </summary>
        public static int ComponentNumber(FullRunKind kind, TestSubject subject)
        {
            var index = Components(kind).ToList().IndexOf(subject);
            return index < 0 ? 0 : index + 1;
        }

        /// <summary>Whole hours and minutes, e.g. "1h 30m", "1h", "45 min"; leftover seconds are dropped.</summary>
        public static string FormatExactDuration(int totalSeconds)
        {
            // Integer division drops leftovers. For example, 5430 seconds is 90 minutes, which
            // gives "1h 30m"; 3600 gives "1h"; and 59 gives "0 min".
            var totalMinutes = totalSeconds / 60;
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            if (hours > 0 && minutes > 0) return $"{hours}h {minutes}m";
            if (hours > 0) return $"{hours}h";
            return $"{minutes} min";
        }
    }
}

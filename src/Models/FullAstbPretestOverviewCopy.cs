/*
 * Produces the introductory text shown before a full or partial test run. For the OAR case
 * OverviewDescription returns fixed text. For other presets it splits the preset's plan into
 * academic and simulator components and turns each code into a display name. It then joins those
 * names into readable lists inside the template chosen by preset key.
 */
using QuadeLia.Services;

namespace QuadeLia.Models
{
    public static class FullAstbPretestOverviewCopy
    {
        private const string ProgressTabName = "Full Test Scores";

        public static string OverviewDescription(FullRunKind kind, string presetKey)
        {
            // Either the run kind or the preset key selects this text, so an OAR preset gets it
            // whatever kind says; this branch names its subtests directly instead of reading the
            // plan.
            if (kind == FullRunKind.AcademicOAR || presetKey == "oar")
            {
                return
                    "The Officer Aptitude Rating is the shortened ASTB, taken by people applying to Navy, Marine Corps and Coast Guard programs that are not aviation.\n\n" +
                    "It is the same Math Skills, Reading Comprehension and Mechanical Comprehension subtests you have already been practicing, run back to back and without the aviation section.\n\n" +
                    "You can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Continue your test under Full Tests in User Progress. Your score report covers all three subtests.";
            }

            // Both lists keep plan order, so names appear in the order the components run.
            var plan = AstbRunPlanLoader.PresetOrder(presetKey);
            List<string> academicNames = plan
                .Where(AstbRunPlanLoader.IsAcademic)
                .Select(c => CheckpointContinueTargetName(c.Code))
                .ToList();
            List<string> simulatorNames = plan
                .Where(AstbRunPlanLoader.IsSimulator)
                .Select(c => CheckpointContinueTargetName(c.Code))
                .ToList();

            // Unknown or missing preset keys fall back to the academics-only text, as acad does.
            return presetKey switch
            {
                "sims" => SimulatorsOnlyOverview(simulatorNames),
                "anit" => AviationPlusSimulatorsOverview(academicNames, simulatorNames),
                "all" => CompleteTestOverview(academicNames, simulatorNames),
                "acad" => AcademicsOnlyOverview(academicNames),
                _ => AcademicsOnlyOverview(academicNames),
            };
        }

        private static string SimulatorsOnlyOverview(IReadOnlyList<string> simulatorNames)
        {
            string runList = FormatList(simulatorNames);
            return
                $"Runs {runList} back to back with the most realistic settings for the actual test. Finished components are saved on this device. You will need headphones for Dichotic Listening. Attention Control is about 5 minutes at the end.\n\n" +
                $"You can stop between components. If you leave during a component, that component starts again.";
        }

        private static string AviationPlusSimulatorsOverview(IReadOnlyList<string> academicNames, IReadOnlyList<string> simulatorNames)
        {
            // Takes the first academic component as the single leading subtest, with a fixed name
            // when the plan has none.
            string academicName = academicNames.FirstOrDefault() ?? "Aviation & Nautical Information";
            string simsList = FormatList(simulatorNames);
            return
                $"{academicName} runs first, then {simsList} with the most realistic settings for the actual test. You will need headphones for Dichotic Listening. Attention Control is about 5 minutes at the end.\n\n" +
                $"You can stop between components. Finished components are saved on this device. If you leave during a component, that component starts again. Continue your test under {ProgressTabName} in User Progress.";
        }

        /// <summary>
        /// Academic names come first in the sentence, matching that they run before the simulators.
        /// </summary>
        private static string CompleteTestOverview(IReadOnlyList<string> academicNames, IReadOnlyList<string> simulatorNames)
        {
            string academicList = FormatList(academicNames);
            string simsList = FormatList(simulatorNames);
            return
                $"{academicList} run first, then {simsList} with the most realistic settings for the actual test. You will need headphones for Dichotic Listening. Attention Control is about 5 minutes at the end.\n\n" +
                $"You can stop between components. Finished components are saved on this device. If you leave during a component, that component starts again. Continue your test under {ProgressTabName} in User Progress.";
        }

        private static string AcademicsOnlyOverview(IReadOnlyList<string> academicNames)
        {
            string academicList = FormatList(academicNames);
            int count = academicNames.Count;
            // Picks singular or plural, e.g. a single academic name yields "all 1 subtest".
            string subtestWord = count == 1 ? "subtest" : "subtests";
            return
                $"{academicList} run back to back.\n\n" +
                $"You can stop between sections. Finished sections are saved on this device. If you leave during a section, that section starts again. Continue your test under {ProgressTabName} in User Progress. Your score report covers all {count} {subtestWord}.";
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpperInvariant, so mst and MST map alike; codes
        /// not listed fall through to the loader's display name, which receives the code in its
        /// original case.
        /// </summary>
        internal static string CheckpointContinueTargetName(string code) => code.ToUpperInvariant() switch
        {
            "UAV" => "UAV Tracking",
            "TI" => "Terrain Identification",
            "DLT" => "Dichotic Listening",
            "RC" => "Rear Cockpit",
            "MST" => "Math Skills",
            "RCT" => "Reading Comprehension",
            "MCT" => "Mechanical Comprehension",
            "ANIT" => "Aviation & Nautical Information",
            "ACT" => "Attention Control Test",
            _ => AstbRunPlanLoader.DisplayNameForCode(code),
        };

        /// <summary>
        /// Joins names in English list style with a serial comma: null or empty gives an empty
        /// string, [A] gives A, [A, B] gives A and B, and [A, B, C] gives A, B, and C.
        /// </summary>
        internal static string FormatList(IReadOnlyList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return string.Empty;
            }

            if (names.Count == 1)
            {
                return names[0];
            }

            if (names.Count == 2)
            {
                return $"{names[0]} and {names[1]}";
            }

            // names[^1] is the last element; every earlier name is joined with a comma and a
            // space.
            return string.Join(", ", names.Take(names.Count - 1)) + $", and {names[^1]}";
        }
    }
}

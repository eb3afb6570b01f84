/*
 * Works out which preset and component order a review screen should use for a full-test run. A run
 * currently active in FullASTBManager under the full-test host takes precedence. Otherwise the
 * preset comes from the archived record, either stored on it or inferred from its subtest flags
 * and simulator lines, and the order is loaded for that preset.
 */
using QuadeLia.Services;

namespace QuadeLia.Models
{
    public static class FullAstbReviewPlanResolver
    {
        /// <summary>
        /// Empty unless a full run is active and its preset uses the full-test host; a null
        /// PlanOrder also yields an empty list.
        /// </summary>
        private static IReadOnlyList<string> ActiveHostPlan()
        {
            var mgr = FullASTBManager.Instance;
            if (!mgr.IsFullASTBActive || !FullTestV2ExitCopy.UsesFullTestRunHost(mgr.PresetKey))
            {
                return Array.Empty<string>();
            }

            return mgr.PlanOrder?.ToList() ?? new List<string>();
        }

        public static string? PresetKeyForReview(string sessionId, CompletedTestData? archivedRun = null)
        {
            if (ActiveHostPlan().Count > 0)
            {
                return FullASTBManager.Instance.PresetKey;
            }

            // A stored key wins over inferring again and is trimmed before use; a null record
            // skips this step.
            if (!string.IsNullOrWhiteSpace(archivedRun?.InferredFullRunPresetKey))
            {
                return archivedRun.InferredFullRunPresetKey.Trim();
            }

            return InferPresetFromCompletedTest(archivedRun);
        }

        public static string? InferPresetFromCompletedTest(CompletedTestData? data)
        {
            if (data == null)
            {
                return null;
            }

            // A record with no academic flag counts as simulators-only when it has at least one
            // simulator line; with none, no preset can be inferred.
            int simulatorLineCount = data.FullAstbSimulatorLines?.Count ?? 0;
            bool isAcademicRow = data.IsMathTest || data.IsReadingTest || data.IsMechanicalComp || data.IsAviationNautical;
            if (!isAcademicRow)
            {
                if (simulatorLineCount <= 0)
                {
                    return null;
                }

                return "sims";
            }

            // Only an ANIT-only record starts from anit, and any other academic mix starts from
            // acad; both go to the layout refinement with the simulator line count.
            if (data.IsAviationNautical && !data.IsMathTest && !data.IsReadingTest && !data.IsMechanicalComp)
            {
                return FullAstbUserProgressCardLayout.RefineInferredPresetKey("anit", data, simulatorLineCount);
            }

            return FullAstbUserProgressCardLayout.RefineInferredPresetKey("acad", data, simulatorLineCount);
        }

        public static IReadOnlyList<string> PlanForReview(string sessionId, CompletedTestData? archivedRun = null)
        {
            var mgrPlan = ActiveHostPlan();
            if (mgrPlan.Count > 0)
            {
                return mgrPlan;
            }

            string? preset = PresetKeyForReview(sessionId, archivedRun);
            if (string.IsNullOrWhiteSpace(preset))
            {
                return Array.Empty<string>();
            }

            // Empty when no preset is found; otherwise the preset's codes in loaded order.
            return AstbRunPlanLoader.PresetOrder(preset).Select(c => c.Code).ToList();
        }

        public static bool UsesSimulatorHost(string sessionId, CompletedTestData? archivedRun = null)
        {
            string? preset = PresetKeyForReview(sessionId, archivedRun);
            return !string.IsNullOrWhiteSpace(preset) && FullTestV2ExitCopy.UsesFullTestRunHost(preset);
        }
    }
}

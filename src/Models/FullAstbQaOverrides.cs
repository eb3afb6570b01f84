/*
 * Compile-time switch for a shortened full-test run. While Enabled is false, each helper returns
 * the production value it is given. When Enabled is true, academic subtests (only during an active
 * full run), question-based simulators and session lengths drop to the small constants.
 * SimulatorLegLocked is a separate process-wide flag changed only through SetSimulatorLegLocked.
 */
namespace QuadeLia.Models
{
    /// <summary>
    /// V2 shortened-run QA.
    /// </summary>
    public static class FullAstbQaOverrides
    {
        public const bool Enabled = false;

        public const int AcademicQuestionsPerSubtest = 3;

        public const int QuestionBasedSimulatorQuestions = 2;

        public const int SessionSeconds = 5;

        public static bool IsShortened => Enabled;

        public static bool SimulatorLegLocked { get; private set; }

        public static void SetSimulatorLegLocked(bool locked) => SimulatorLegLocked = locked;

        public static int AcademicQuestions(int productionCount, bool fullRunActive) =>
            Enabled && fullRunActive ? AcademicQuestionsPerSubtest : productionCount;

        public static int QuestionSimulatorQuestions(int productionCount) =>
            Enabled ? QuestionBasedSimulatorQuestions : productionCount;

        public static int SessionDuration(int productionSeconds) =>
            Enabled ? SessionSeconds : productionSeconds;
    }
}

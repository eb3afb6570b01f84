/*
 * Switches one simulator into its full-run locked state and back again. Apply raises the shared
 * leg-lock flag, suppresses saving for the named simulator and forces its run settings. Restore
 * drops the flag, lifts suppression and calls ReloadFromDisk so the stored settings replace the
 * forced in-memory values. ACT uses its own lock and clear methods instead. Calls should be paired
 * with the same plan code.
 */
using QuadeLia.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.DLTSimulator.Models;
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using QuadeLia.Views.Tests.PBM.TISimulator.Models;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;

namespace QuadeLia.Services;

/// <summary>
/// Hide one simulator's extra menus for the duration of an integrated leg,
/// and confine its saved progress to the run's own volatile loadout.
/// </summary>
public static class FullRunSimulatorLocks
{
    public static void Apply(string planCode)
    {
        FullAstbQaOverrides.SetSimulatorLegLocked(true);
        // Plan codes match case-insensitively; a null or unknown code only changes the leg-lock
        // flag.
        switch ((planCode ?? string.Empty).ToUpperInvariant())
        {
            case "UAV": ApplyUav(); break;
            case "TI":
                TISettings.Instance.SuppressSave = true;
                TISettings.Instance.TrainingMode = "full";
                break;
            case "DLT":
                DLTSettings.Instance.SuppressSave = true;
                DLTSettings.Instance.TrainingMode = "full";
                break;
            case "RC":
                RCSettings.Instance.SuppressSave = true;
                RCSettings.Instance.MenuSessionMode = "rcFull";
                break;
            case "ACT": ACTSettings.Shared.ApplyFullRunLock(); break;
        }
    }

    public static void Restore(string planCode)
    {
        FullAstbQaOverrides.SetSimulatorLegLocked(false);
        switch ((planCode ?? string.Empty).ToUpperInvariant())
        {
            case "UAV":
                UAVSettings.Instance.SuppressSave = false;
                UAVSettings.Instance.ReloadFromDisk();
                break;
            case "TI":
                TISettings.Instance.SuppressSave = false;
                TISettings.Instance.ReloadFromDisk();
                break;
            case "DLT":
                DLTSettings.Instance.SuppressSave = false;
                DLTSettings.Instance.ReloadFromDisk();
                break;
            case "RC":
                RCSettings.Instance.SuppressSave = false;
                RCSettings.Instance.ReloadFromDisk();
                break;
            case "ACT": ACTSettings.Shared.ClearFullRunLock(); break;
        }
    }

    /// <summary>
    /// Save suppression is set first. The question count comes from
    /// FullAstbQaOverrides.QuestionSimulatorQuestions with 48 as its argument, and the hard,
    /// rapid-fire, audio-callout and no-correct-answer-reveal options are forced.
    /// </summary>
    private static void ApplyUav()
    {
        var u = UAVSettings.Instance;
        u.SuppressSave = true;
        u.TotalTestQuestions = FullAstbQaOverrides.QuestionSimulatorQuestions(48);
        u.DifficultyIsHard = true;
        u.IsRapidFireMode = true;
        u.IsDesiredAudioCalloutOn = true;
        u.IsShowCorrectAnswerIfIncorrect = false;
    }
}

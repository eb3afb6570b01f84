/*
 * For each case, sets EmailRolloutService's process-wide phase and checks whether
 * ValidateEmailTypeEnabled lets the given sender context through. The collection with
 * DisableParallelization keeps these runs from overlapping other tests while the phase is changed.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Coaching;

[CollectionDefinition(nameof(EmailRolloutTests), DisableParallelization = true)]
public class EmailRolloutCollection { }

/// <summary>
/// Which e-mails the rollout phase lets through (EmailService.SendEmailAsync →
/// EmailRolloutService.ValidateEmailTypeEnabled), for the contexts the senders pass. The phase is
/// process-wide, so this runs alone and puts it back; nothing is sent.
/// </summary>
[Collection(nameof(EmailRolloutTests))]
public class EmailRolloutTests
{
    [Theory]
    [InlineData(EmailRolloutPhase.Disabled, "SimulatorFeedback_Admin_DLT", false)]
    [InlineData(EmailRolloutPhase.SimulatorsOnly, "SimulatorFeedback_User_DLT", true)]
    [InlineData(EmailRolloutPhase.SimulatorsOnly, "TestQuestionFeedback_Admin_Math", false)]
    [InlineData(EmailRolloutPhase.SimulatorsOnly, "LessonFeedback_Admin_Fractions", false)]
    [InlineData(EmailRolloutPhase.SimulatorsAndTests, "ReviewQuestionFeedback_Admin_Fractions", true)]
    [InlineData(EmailRolloutPhase.SimulatorsAndTests, "SyllabusFeedback_Admin_Math", true)]
    [InlineData(EmailRolloutPhase.SimulatorsAndTests, "Consultation_Client_SamLee", false)]
    [InlineData(EmailRolloutPhase.SimulatorsAndTests, null, false)]
    [InlineData(EmailRolloutPhase.FullDeployment, "Consultation_Consultant_SamLee", true)]
    public void EachPhaseOpensOnlyItsOwnSurfaces(EmailRolloutPhase phase, string? context, bool enabled)
    {
        var rollout = EmailRolloutService.Instance;
        var previous = EmailRolloutService.CurrentRolloutPhase;
        EmailRolloutService.CurrentRolloutPhase = phase;
        try
        {
            // Cases: Disabled refuses simulator feedback, and SimulatorsOnly lets simulator
            // feedback through but not test question or lesson feedback. SimulatorsAndTests adds
            // review question and syllabus feedback but refuses consultation mail and a null
            // context. FullDeployment lets consultation mail through.
            Assert.Equal(enabled, rollout.ValidateEmailTypeEnabled(context!));
        }
        finally
        {
            EmailRolloutService.CurrentRolloutPhase = previous;
        }
    }
}

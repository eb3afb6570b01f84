/*
 * Checks the shared FullASTBManager instance: starting the same academic run again after two legs
 * were completed puts it back at leg number 1, plan code MST. The instance is shared, so Reset
 * runs before and after the test.
 */
using QuadeLia.Models;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.FullRun;

public class FullASTBManagerTests
{
    [Fact]
    public void ANewSessionStartsAtTheFirstLegAfterAnEarlierRunLeftCompletedLegs()
    {
        var engine = FullASTBManager.Instance;
        engine.Reset();
        engine.StartFullRunSession(FullRunKind.AcademicASTB, "acad");
        engine.CompleteCurrentComponent(TestSubject.MathKnowledgeSkills);
        engine.CompleteCurrentComponent(TestSubject.ReadingComprehension);

        engine.StartFullRunSession(FullRunKind.AcademicASTB, "acad");

        Assert.Equal(TestSubject.MathKnowledgeSkills, engine.CurrentComponent);
        Assert.Equal(1, engine.CurrentComponentNumber);
        Assert.Equal("MST", engine.CurrentPlanCode);
        engine.Reset();
    }
}

using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// Whether UpdateManager offers a testing database: TestingDatabaseService's comparison of the
/// testing version with the local one.
/// </summary>
public class UpdateDecisionTests
{
    [Theory]
    [InlineData("testing2026_08_01_001", "v2026_07_17_001", true)]
    [InlineData("testing2026_07_17_001", "v2026_07_17_001", true)]
    [InlineData("testing2026_07_01_001", "v2026_07_17_001", false)]
    [InlineData("", "v2026_07_17_001", false)]
    public void TestingDatabaseIsOfferedWhenSameOrNewer(string testing, string current, bool offered)
    {
        Assert.Equal(offered, new TestingDatabaseService().IsTestingVersionDifferent(testing, current));
    }
}

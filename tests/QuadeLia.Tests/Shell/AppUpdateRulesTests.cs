/*
 * Checks the migration decisions: in-app migration is offered only to bare MSIX installs with no
 * earlier failed attempt, and only a failed result sends the user to the browser.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Shell;

public class AppUpdateRulesTests
{
    [Theory]
    [InlineData(InstallProvenance.BareMsix, false, true)]
    [InlineData(InstallProvenance.BareMsix, true, false)]
    [InlineData(InstallProvenance.Enrolled, false, false)]
    [InlineData(InstallProvenance.Unpackaged, false, false)]
    public void InAppMigrationIsOfferedOnlyToBareMsixInstallsThatHaveNotFailed(
        InstallProvenance provenance, bool previousAttemptFailed, bool expected)
    {
        Assert.Equal(expected, AppInstallerMigrationService.ShouldOfferInAppMigration(provenance, previousAttemptFailed));
    }

    [Fact]
    public void OnlyAFailedMigrationFallsBackToTheBrowser()
    {
        Assert.True(AppInstallerMigrationService.ShouldFallBackToBrowser(MigrationResult.Failure("denied")));
        Assert.False(AppInstallerMigrationService.ShouldFallBackToBrowser(MigrationResult.Success()));
        // A null result returns false rather than throwing.
        Assert.False(AppInstallerMigrationService.ShouldFallBackToBrowser(null!));
    }
}

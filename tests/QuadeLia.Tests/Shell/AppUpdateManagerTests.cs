/*
 * Tests the update manager's static rules: a 72-hour throttle on update checks, reading a
 * persisted check result back against the installed version, and which install provenance
 * suppresses the prompt.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Shell;

public class AppUpdateManagerTests
{
    /// <summary>
    /// A fixed "now" keeps the throttle arithmetic independent of the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 12, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A check counts as throttled only when the last one was under 72 hours ago: no previous
    /// check, exactly 72 h, or a check 1 h in the future (-1) all return false.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(71.0, true)]
    [InlineData(72.0, false)]
    [InlineData(-1.0, false)]
    public void ChecksAreThrottledForSeventyTwoHours(double? hoursAgo, bool expected)
    {
        DateTimeOffset? lastCheck = hoursAgo.HasValue ? Now.AddHours(-hoursAgo.Value) : null;

        Assert.Equal(expected, AppUpdateManager.IsThrottled(lastCheck, Now));
    }

    [Fact]
    public void APersistedUpdateHydratesOnlyWhileItIsNewerThanTheInstalledVersion()
    {
        var result = new AppVersionCheckResult("1.2.0", "1.3.0", true,
            "https://evil.example/setup.msix", "2026-05-01", "Fixes", string.Empty);
        var json = AppUpdateManager.SerializeForPersistence(result, Now);

        // Installed 1.2.0 is older than the stored 1.3.0, so the update stays available; at 1.3.0
        // it does not, and malformed JSON gives null.
        var hydrated = AppUpdateManager.TryHydratePersistedResult(json, "1.2.0");
        Assert.NotNull(hydrated);
        Assert.True(hydrated!.IsUpdateAvailable);
        // A foreign download host never survives the round trip.
        Assert.Equal(AppVersionService.FallbackDownloadPageUrl, hydrated.DownloadUrl);

        Assert.False(AppUpdateManager.TryHydratePersistedResult(json, "1.3.0")!.IsUpdateAvailable);
        Assert.Null(AppUpdateManager.TryHydratePersistedResult("{not json", "1.2.0"));
    }

    [Theory]
    [InlineData(InstallProvenance.Enrolled, true)]
    [InlineData(InstallProvenance.Unpackaged, true)]
    [InlineData(InstallProvenance.BareMsix, false)]
    public void OnlyBareMsixInstallsAreShownThePrompt(InstallProvenance provenance, bool suppressed)
    {
        // Enrolled and unpackaged installs suppress the prompt; bare MSIX installs do not.
        Assert.Equal(suppressed, AppUpdateManager.ShouldSuppressForProvenance(provenance));
    }
}

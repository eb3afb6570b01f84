using System.Text;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// The session generation that AuthService, EntitlementService and progress sync use to drop
/// work captured under an account that has since changed.
/// </summary>
public class AccountSessionTrackerTests
{
    [Fact]
    public void WorkCapturedBeforeASignOutAndSameAccountSignInIsRejected()
    {
        var sessions = new AccountSessionTracker();
        sessions.BeginUser("uid-1", () => { });
        var captured = sessions.Capture();

        sessions.End(() => { });
        sessions.BeginUser("uid-1", () => { });

        var applied = false;
        Assert.False(sessions.ApplyIfCurrent(captured, () => applied = true));
        Assert.False(applied);
        Assert.True(sessions.ApplyIfCurrent(sessions.Capture(), () => applied = true));
        Assert.True(applied);
    }

    [Fact]
    public void NotificationsRaisedUnderTheLockRunAfterItIsReleased()
    {
        var sessions = new AccountSessionTracker();
        var order = new List<string>();

        sessions.BeginUser("uid-1", () =>
        {
            sessions.Notify(() => order.Add("notified"));
            order.Add("applied");
        });

        Assert.Equal(new[] { "applied", "notified" }, order);
    }

    [Theory]
    [InlineData("{\"sub\":\"uid-1\"}", "uid-1", true)]
    [InlineData("{\"sub\":\"uid-2\"}", "uid-1", false)]
    [InlineData("{\"user\":\"uid-1\"}", "uid-1", false)]
    public void TokenIsMatchedToTheAccountByItsSubject(string payload, string uid, bool matches)
    {
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(matches, AccountSessionTracker.TokenMatchesAccount($"h.{body}.s", uid));
        Assert.False(AccountSessionTracker.TokenMatchesAccount(body, uid));
    }
}

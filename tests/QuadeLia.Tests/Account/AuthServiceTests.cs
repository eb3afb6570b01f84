using System.Net;
using System.Text;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// AuthService's own REST handling (sign-in and token refresh) through its test constructor: the
/// replies come from a handler the test owns, so no request leaves this machine.
/// </summary>
public class AuthServiceTests
{
    /// <summary>
    /// Answers every request with the same status and body, and counts the requests so a test can
    /// show that none was sent.
    /// </summary>
    private sealed class ReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Starts signed in as uid-1 with an ID token that expired a minute ago, so the first
    /// GetValidIdTokenAsync has to go through the refresh reply.
    /// </summary>
    private static (AuthService Auth, Dictionary<string, string> Settings, ReplyHandler Handler) SignedIn(HttpStatusCode status, string reply)
    {
        var sessions = new AccountSessionTracker();
        sessions.SetUser("uid-1");
        var settings = new Dictionary<string, string>
        {
            ["firebaseIdToken"] = "id-old",
            ["firebaseRefreshToken"] = "refresh-old",
            ["firebaseUid"] = "uid-1",
            ["firebaseEmail"] = "pilot@example.com",
            ["firebaseIsAnonymous"] = "False",
            ["firebaseIdTokenExpiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O")
        };
        var handler = new ReplyHandler(status, reply);
        return (new AuthService(sessions, new HttpClient(handler), settings, new SessionWorkScheduler()), settings, handler);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndTheNewPairStored()
    {
        var (auth, settings, _) = SignedIn(HttpStatusCode.OK,
            "{\"id_token\":\"id-new\",\"refresh_token\":\"refresh-new\",\"user_id\":\"uid-1\",\"expires_in\":\"3600\"}");

        Assert.Equal("id-new", await auth.GetValidIdTokenAsync());
        Assert.Equal("refresh-new", settings["firebaseRefreshToken"]);
        // The refresh reply carries no email or anonymous flag, so these values must survive from
        // the stored session.
        Assert.Equal("pilot@example.com", auth.CurrentEmail);
        Assert.False(auth.IsAnonymous);
    }

    /// <summary>
    /// The three replies carry a different user id, no refresh token, and a server refusal. Each
    /// one must return no token and leave both stored tokens unchanged.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"id_token\":\"id-new\",\"refresh_token\":\"refresh-new\",\"user_id\":\"uid-2\",\"expires_in\":\"3600\"}")]
    [InlineData(HttpStatusCode.OK, "{\"id_token\":\"id-new\",\"user_id\":\"uid-1\",\"expires_in\":\"3600\"}")]
    [InlineData(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"TOKEN_EXPIRED\"}}")]
    public async Task RejectedOrForeignRefreshReplyLeavesTheSessionAlone(HttpStatusCode status, string reply)
    {
        var (auth, settings, _) = SignedIn(status, reply);

        Assert.Null(await auth.GetValidIdTokenAsync());
        Assert.Equal("id-old", settings["firebaseIdToken"]);
        Assert.Equal("refresh-old", settings["firebaseRefreshToken"]);
    }

    [Fact]
    public async Task SignInErrorsAreMappedAndBadInputNeverReachesTheServer()
    {
        // Every request gets the credentials error. The first sign-in uses a malformed address and
        // has to be refused before it is sent, which is why Calls is still 0.
        var (auth, _, handler) = SignedIn(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"INVALID_LOGIN_CREDENTIALS\"}}");

        var badEmail = await auth.SignInWithEmailPasswordAsync("not-an-email", "password1");
        Assert.Equal("invalid_email", badEmail.ErrorCode);
        Assert.Equal(0, handler.Calls);

        var wrongPassword = await auth.SignInWithEmailPasswordAsync("pilot@example.com", "password1");
        Assert.False(wrongPassword.IsSuccess);
        Assert.Equal("Email or password is incorrect.", wrongPassword.UserMessage);
        Assert.Equal(1, handler.Calls);
        // A failed sign-in keeps the user who was already signed in.
        Assert.Equal("uid-1", auth.CurrentUid);
    }
}

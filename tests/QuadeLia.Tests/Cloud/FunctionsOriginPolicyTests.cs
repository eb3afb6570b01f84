/*
 * Exercises FirebaseFunctionsOriginPolicy: which origin a call goes to given a local override and
 * an environment override, whether the Firebase bearer token may be attached, and the test switch
 * that turns network calls off. Without allowDevelopmentOverrides both overrides are ignored and
 * the production origin is returned.
 */
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// Where the functions gateway sends its calls and bearer token (FirebaseFunctionsOriginPolicy,
/// read by WindowsFunctionsGatewayService for every call).
/// </summary>
public class FunctionsOriginPolicyTests
{
    [Fact]
    public void ReleaseBuildIgnoresEveryOverride()
    {
        Assert.Equal(FirebaseFunctionsOriginPolicy.ProductionOrigin,
            FirebaseFunctionsOriginPolicy.Resolve("http://127.0.0.1:5001/demo/us-central1", "http://localhost:5001"));
        // A loopback origin may not carry the bearer token; only the production origin is accepted
        // here.
        Assert.False(FirebaseFunctionsOriginPolicy.CanAttachFirebaseBearerToken("http://127.0.0.1:5001"));
        Assert.True(FirebaseFunctionsOriginPolicy.CanAttachFirebaseBearerToken(FirebaseFunctionsOriginPolicy.ProductionOrigin));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5001/demo/us-central1/", null, "http://127.0.0.1:5001/demo/us-central1")]
    [InlineData(null, "http://localhost:5001", "http://localhost:5001")]
    [InlineData("https://example.org", "http://localhost:5001", "http://localhost:5001")]
    [InlineData("http://127.0.0.1:5001/a/../b", null, FirebaseFunctionsOriginPolicy.ProductionOrigin)]
    [InlineData("http://127.0.0.1:5001/a%2Fb", null, FirebaseFunctionsOriginPolicy.ProductionOrigin)]
    [InlineData("http://user@127.0.0.1:5001", null, FirebaseFunctionsOriginPolicy.ProductionOrigin)]
    public void DevelopmentOverridesTakeOnlyCleanLoopbackUrls(string? local, string? environment, string expected)
    {
        // From the cases: a trailing slash is dropped, a non-loopback local value is passed over
        // in favour of the environment value, and a loopback URL with "..", an encoded slash or a
        // user name yields the production origin.
        Assert.Equal(expected, FirebaseFunctionsOriginPolicy.Resolve(local, environment, allowDevelopmentOverrides: true));
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData(" TRUE ", true)]
    [InlineData("yes", false)]
    [InlineData(null, false)]
    public void TestSwitchTurnsTheNetworkOff(string? value, bool disabled)
    {
        // " TRUE " counts, so the value is trimmed and matched without regard to case; "yes" and
        // null leave the network on.
        Assert.Equal(disabled, FirebaseFunctionsOriginPolicy.IsFunctionsNetworkDisabledForTesting(value));
    }
}

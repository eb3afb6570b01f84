using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// The device limit at sign-in (AuthService → DeviceManagementService.RegisterDeviceAsync): the
/// register function's reply decides whether the device may join the account. The reply comes from
/// the service's test seam in the shape its own cloud-function call hands on, so nothing is sent.
/// </summary>
public class DeviceManagementServiceTests
{
    /// <summary>
    /// Any real HTTP request throws here, so a passing test shows that every reply came from the
    /// seam.
    /// </summary>
    private sealed class NoTransport : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("No transport in this test.");
    }

    /// <summary>
    /// Without signedIn the settings hold no uid, and the service sees the session as anonymous.
    /// </summary>
    private static DeviceManagementService Service(bool signedIn, string reply, List<string> calls)
    {
        var settings = new Dictionary<string, string>();
        if (signedIn)
        {
            settings["firebaseUid"] = "uid-1";
            settings["firebaseEmail"] = "pilot@example.com";
            settings["firebaseIsAnonymous"] = "False";
        }

        var auth = new AuthService(new AccountSessionTracker(), new HttpClient(new NoTransport()), settings, new SessionWorkScheduler());
        // The seam records the function name and device id and always reports success, so the
        // reply string alone decides the outcome.
        return new DeviceManagementService(auth, "win-test-device", (function, payload) =>
        {
            calls.Add($"{function}:{payload["deviceId"]}");
            return Task.FromResult(DeviceManagementService.DeviceOperationResult.Success("ok", reply));
        });
    }

    /// <summary>
    /// The expected counts follow the reply: 2 when activeDeviceCount is given, 1 when maxDevices
    /// is 0, and 3 for the plain-text MAX_DEVICES reply. A registered device that is not yet active
    /// is refused as well.
    /// </summary>
    [Theory]
    [InlineData("{\"status\":\"limit_reached\",\"activeDeviceCount\":2,\"maxDevices\":2}", DeviceManagementService.ERROR_DEVICE_LIMIT_REACHED, "already has 2 active devices")]
    [InlineData("{\"result\":{\"status\":\"limit_reached\",\"maxDevices\":0}}", DeviceManagementService.ERROR_DEVICE_LIMIT_REACHED, "already has 1 active devices")]
    [InlineData("{\"data\":{\"status\":\"registered\",\"currentDeviceActive\":false}}", DeviceManagementService.ERROR_DEVICE_LIMIT_REACHED, "not active for your account yet")]
    [InlineData("MAX_DEVICES exceeded", DeviceManagementService.ERROR_DEVICE_LIMIT_REACHED, "already has 3 active devices")]
    [InlineData("{\"status\":\"cooldown_active\"}", DeviceManagementService.ERROR_DEVICE_COOLDOWN_ACTIVE, "recently removed")]
    public async Task LimitAndCooldownRepliesRefuseTheDevice(string reply, string errorCode, string message)
    {
        var calls = new List<string>();

        var result = await Service(true, reply, calls).RegisterDeviceAsync();

        Assert.False(result.IsSuccess);
        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Contains(message, result.UserMessage);
        // Exactly one register call per attempt, sent with this device's id.
        Assert.Equal(new[] { "windowsRegisterDevice:win-test-device" }, calls);
    }

    [Fact]
    public async Task AnonymousSessionIsRefusedWithoutAsking()
    {
        var calls = new List<string>();

        // The reply would say registered, but the empty call list shows the seam was never
        // reached.
        var result = await Service(false, "{\"status\":\"registered\"}", calls).RegisterDeviceAsync();

        Assert.Equal("anonymous_session", result.ErrorCode);
        Assert.Empty(calls);
    }
}

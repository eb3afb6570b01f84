using System.Reflection;
using System.Runtime.CompilerServices;
using QuadeLia.Services;

namespace QuadeLia.Tests;

/// <summary>
/// Test helper. Saving a result hands it to the cloud upload (CompletedTestData → UserDocumentService →
/// AuthService's anonymous sign-in), which would call the code's fixed sign-in host. Every test runs with
/// the functions network switched off by the code's own setting, and with AuthService's singleton built
/// through its test constructor on a transport that refuses every request on this machine.
/// </summary>
internal static class NoOutsideNetwork
{
    [ModuleInitializer]
    internal static void Install()
    {
        Environment.SetEnvironmentVariable(FirebaseFunctionsOriginPolicy.TestNetworkDisableEnvironmentVariable, "1");

        var offline = new AuthService(
            new AccountSessionTracker(),
            new HttpClient(new RefusingHandler()),
            new Dictionary<string, string>(),
            new SessionWorkScheduler());
        typeof(AuthService).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, offline);
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("Tests reach no host outside this machine.");
    }
}

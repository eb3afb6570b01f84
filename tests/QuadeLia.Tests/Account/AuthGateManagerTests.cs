using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// The modal routes MainWindow follows (OnboardingManager's flags → AuthGateManager →
/// MainWindow.ApplyGlobalModalState).
/// </summary>
public class AuthGateManagerTests
{
    [Fact]
    public void OnboardingAndSignInGateLockDismissalWhileTheUpgradeMessageDoesNot()
    {
        var gate = AuthGateManager.Instance;
        var seen = new List<AuthGateManager.ModalState>();
        gate.ModalStateChanged += seen.Add;
        try
        {
            gate.ShowOnboarding();
            gate.ShowAuthGate();
            gate.ShowUpgradeMessage();
            gate.Dismiss();
        }
        finally
        {
            gate.ModalStateChanged -= seen.Add;
        }

        Assert.Equal(
            new[] { AuthGateManager.ModalRoute.Onboarding, AuthGateManager.ModalRoute.AuthGate, AuthGateManager.ModalRoute.UpgradeMessage, AuthGateManager.ModalRoute.None },
            seen.Select(s => s.Route));
        Assert.Equal(new[] { true, true, false, false }, seen.Select(s => s.IsDismissLocked));
        Assert.False(gate.IsModalVisible);
    }
}

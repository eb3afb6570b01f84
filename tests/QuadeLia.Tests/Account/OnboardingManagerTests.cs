using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Account;

/// <summary>
/// The first-start walk that MainWindow shows step by step (App → OnboardingManager.StartOnboardingAsync
/// → StateChanged → MainWindow.BuildOnboardingContent). Off Windows the manager keeps its progress in a
/// JSON file under the user's config folder; the test points that folder at a temp folder it owns.
/// </summary>
public class OnboardingManagerTests
{
    [Fact]
    public async Task FirstStartWalksWelcomeAndTourThenWaitsAtTheAccountPrompt()
    {
        var configHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "onboarding-" + Guid.NewGuid())).FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        try
        {
            var onboarding = OnboardingManager.Instance;
            await onboarding.StartOnboardingAsync();
            Assert.Equal(OnboardingState.ShowingWelcome, onboarding.CurrentState);
            Assert.Equal(OnboardingUserType.NewUser, onboarding.CurrentUserType);
            Assert.True(onboarding.IsOnboardingActive);
            Assert.False(onboarding.IsAuthenticationGateActive);

            onboarding.AdvanceToNextState();
            onboarding.GoToPreviousTourPageIfPossible();
            Assert.Equal((OnboardingState.ShowingFeatureTour, 0), (onboarding.CurrentState, onboarding.CurrentFeatureTourPage));

            onboarding.AdvanceToNextState();
            onboarding.AdvanceToNextState();
            onboarding.AdvanceToNextState();
            onboarding.GoToPreviousTourPageIfPossible();
            Assert.Equal(2, onboarding.CurrentFeatureTourPage);

            onboarding.AdvanceToNextState();
            onboarding.AdvanceToNextState();
            Assert.Equal(OnboardingState.ShowingAccountPrompt, onboarding.CurrentState);

            // Without an e-mail account the prompt stays up, and the agreement waits behind it.
            onboarding.AcceptUserAgreementAndContinue();
            onboarding.AdvanceToNextState();
            Assert.Equal(OnboardingState.ShowingAccountPrompt, onboarding.CurrentState);
            Assert.Contains("showingAccountPrompt",
                File.ReadAllText(Path.Combine(configHome, "EvveRa", "onboarding_settings.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(configHome, true);
        }
    }

    [Fact]
    public void GateReadsTheReasonAuthServiceWrote()
    {
        // A device removal or an account deletion writes the reason through AuthService; the sign-in gate
        // (OnboardingAccountPromptView) reads it from the manager, here with no LocalSettings (unpackaged).
        var configHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "onboarding-" + Guid.NewGuid())).FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        try
        {
            // A manager of its own: the singleton keeps the settings folder of whichever test built it first.
            var onboarding = (OnboardingManager)Activator.CreateInstance(typeof(OnboardingManager), nonPublic: true)!;
            AuthService.Instance.SetAuthenticationGateReason("deviceDeactivated");
            Assert.Equal(AuthenticationGateReason.DeviceDeactivated, onboarding.CurrentAuthenticationGateReason);
        }
        finally
        {
            AuthService.Instance.SetAuthenticationGateReason(null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(configHome, true);
        }
    }
}

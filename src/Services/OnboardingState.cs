namespace QuadeLia.Services
{
    /// <summary>
    /// The onboarding steps that OnboardingManager walks, in order: welcome, feature tour, account
    /// prompt, user agreement, menu tip.
    /// </summary>
    public enum OnboardingState
    {
        NotStarted,
        ShowingWelcome,
        ShowingFeatureTour,
        ShowingAccountPrompt,
        ShowingUserAgreement,
        ShowingMenuTooltip,
        Completed
    }
}

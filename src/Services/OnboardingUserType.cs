namespace QuadeLia.Services
{
    /// <summary>
    /// How OnboardingManager classifies the person at launch.
    /// </summary>
    public enum OnboardingUserType
    {
        NewUser,
        AuthenticatedReturning,
        ExistingUserNewVersion,
        ExistingUserReturning
    }
}

namespace QuadeLia.Services
{
    /// <summary>
    /// Progressive rollout phases of the email system, from off to every surface.
    /// </summary>
    public enum EmailRolloutPhase
    {
        Disabled,
        SimulatorsOnly,
        SimulatorsAndTests,
        FullDeployment
    }
}

namespace QuadeLia.Services
{
    /// <summary>
    /// Why the sign-in gate is shown; stored as text under "authenticationGateReason".
    /// </summary>
    public enum AuthenticationGateReason
    {
        None,
        LoggedOut,
        DeviceDeactivated,
        AccountDeleted
    }
}

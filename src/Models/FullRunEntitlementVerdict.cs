namespace QuadeLia.Models;

/// <summary>Whether the signed-in account may start or continue a full run now.</summary>
public enum FullRunEntitlementVerdict
{
    Allowed,
    SignInRequired,
    FullAccessRequired,
}

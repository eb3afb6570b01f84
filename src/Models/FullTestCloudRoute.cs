namespace QuadeLia.Models;

/// <summary>
/// Where a full run reads its starting questions from. User APK installs use
/// bundled exam content; live/emulator routes are reserved for the
/// product-backend release metadata path when it is reactivated.
/// </summary>
public enum FullTestCloudRoute
{
    /// <summary>Bundled exam content only; product-backend releases inactive.</summary>
    Disabled,

    /// <summary>Product-backend release route (reserved; inactive for user APK).</summary>
    Live,

    /// <summary>Product-backend emulator release route (reserved; inactive for user APK).</summary>
    Emulator,
}

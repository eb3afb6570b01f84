using System;

namespace QuadeLia.Models;

/// <summary>
/// Route decision for Full Test Cloud in v2 WinUI 3.
/// Emulator is an explicit dev-mode request; unsigned gated v1.x keeps the public v1.5 start semantic.
/// </summary>
public static class FullTestCloudRoutePolicy
{
    /// <summary>Production Firebase project for the public join/start-write contract; this base is used only inside v2 guards.</summary>
    public const string LiveProjectId = "YOUR_FIREBASE_PROJECT_ID";

    /// <summary>Production Gen2 route base without a trailing slash, kept bit-identical to the v1.5 sender.</summary>
    public const string LiveRegion = "us-central1";

    /// <summary>Production HTTPS endpoint used by the v1.5 sender.</summary>
    public const string LiveEndpoint = "https://functions.example/fullTestSessionSync";

    /// <summary>
    /// The only version shape allowed to use the public cloud start route in v2. The checked-in unsigned
    /// file stays version 0, so CI smoke rows engage the pure guard before any network handler.
    /// </summary>
    /// <param name="appVersion">Opaque version-file text supplied by the caller.</param>
    public static bool IsRealAppVersion(string? appVersion)
    {
        return Version.TryParse((appVersion ?? string.Empty).Trim(), out Version? version)
            && (version.Major != 0 || version.Minor != 0 || version.Build > 0 || version.Revision > 0);
    }

    /// <summary>
    /// Decide Live (starts and writes) or Disabled from three bools gathered at the edge. An emulator
    /// request resolves to Disabled. This method has no Environment, file, launcher, Firebase, PII, or process
    /// calls; the OFF switch is accepted for the v1 parity seam but cannot re-enable Live.
    /// </summary>
    /// <param name="emulatorRequested">The v2 EMULATOR env flag being non-empty.</param>
    /// <param name="emulatorValid">The v2 emulator route passed localhost and project validation.</param>
    /// <param name="offSwitch">The v2 OFF env flag being non-empty; v1.5 switch parity documents it cannot win.</param>
    public static FullTestCloudRoute Decide(bool emulatorRequested, bool emulatorValid, bool offSwitch)
    {
        // An emulator request wins over everything, whether or not emulatorValid is true, so the
        // emulator path never reaches Live here.
        if (emulatorRequested)
        {
            return FullTestCloudRoute.Disabled;
        }

        // OFF is mapped before Live. A public-version caller cannot use the v1.5 OFF behavior
        // to fall back to default cloud sync, so OFF always resolves to the named Disabled outcome.
        if (!offSwitch)
        {
            // Live is returned only when neither the emulator flag nor the OFF switch is set.
            return FullTestCloudRoute.Live;
        }

        return FullTestCloudRoute.Disabled;
    }
}

using System;

namespace QuadeLia.Views.Tests.PBM.TISimulator.Models;

/// <summary>
/// Origin-tag rules for cloud TI rows. The origin tag is taken from the cloud
/// map's <c>platform</c> field; stamped Windows rows are local-owned.
/// </summary>
public static class TISyncOriginPolicy
{
    public const string Windows = "Windows";
    public const string Unstamped = "unstamped";

    /// <summary>
    /// Cloud rows without sync metadata are <b>Unstamped</b> (external), never Windows.
    /// </summary>
    public static string FromCloud(bool hasSyncMetadata, string? sourcePlatform)
    {
        // Without sync metadata the row is always external, even if its platform field says
        // Windows.
        if (!hasSyncMetadata)
            return Unstamped;
        var normalized = (sourcePlatform ?? string.Empty).Trim();
        // A platform field that is blank or only whitespace also counts as unstamped.
        return normalized.Length > 0 ? normalized : Unstamped;
    }

    public static bool IsOwnedHere(string? origin)
    {
        // A missing or blank origin counts as owned here. Note that FromCloud never returns one,
        // since it maps blanks to "unstamped".
        if (string.IsNullOrWhiteSpace(origin))
            return true;
        // Only "Windows", compared case-insensitively after trimming, is owned here. "unstamped"
        // is not.
        return string.Equals(origin.Trim(), Windows, StringComparison.OrdinalIgnoreCase);
    }
}

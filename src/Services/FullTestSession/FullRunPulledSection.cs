namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Parsed <c>fullRun:…</c> sort key from full-run ATLAS search (full ASTB vs full OAR only).
/// </summary>
public sealed class FullRunPulledSection
{
    public bool Store { get; init; }

    /// <summary>When <see cref="Store"/> is true.</summary>
    public string SharedUuid { get; init; } = string.Empty;

    /// <summary>
    /// Full ASTB and full OAR are separate flags; Skip leaves both false.
    /// </summary>
    public bool IsFullAstb { get; init; }

    public bool IsFullOar { get; init; }

    /// <summary>API preset key (e.g. <c>full-astb-stored</c>) when parsing log rows; empty for disk-only parse.</summary>
    public string PresetKey { get; init; } = string.Empty;

    /// <summary>
    /// Shared default with Store false, meaning the key is not stored; init-only properties keep it
    /// unchanged.
    /// </summary>
    public static readonly FullRunPulledSection Skip = new();
}

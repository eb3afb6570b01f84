namespace QuadeLia.Services.FullTestSession;

/// <summary>
/// Academic-path hint for full-run saves (from API preset key or runId).
/// </summary>
public sealed class FullRunPulledAcademicPlacement
{
    public bool Known { get; init; }

    /// <summary>
    /// Only meaningful when Known is true.
    /// </summary>
    public bool IsOar { get; init; }

    public string PresetKey { get; init; } = string.Empty;

    public string RunId { get; init; } = string.Empty;

    /// <summary>
    /// Shared default with Known false; the init-only properties keep this single instance from
    /// being changed.
    /// </summary>
    public static readonly FullRunPulledAcademicPlacement Unknown = new();
}

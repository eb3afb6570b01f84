namespace QuadeLia.Models
{
    /// <summary>
    /// Immutable identity for a Full Test component attempt (v2 WinUI 3).
    /// Launch carries this token toward simulator chrome without reading legacy session or tab state.
    /// </summary>
    /// <param name="OwnerUid">Firebase uid of the run owner; mismatch is a fail-closed defect.</param>
    /// <param name="Generation">Replacement epoch from owner state (not device counters).</param>
    /// <param name="RunId">Server-backed run id (data-model UUID); identifies the run, not an attempt epoch.</param>
    /// <param name="ComponentIndex">Zero-based component index in the run plan.</param>
    /// <param name="AttemptId">Stable id for exactly one component attempt.</param>
    /// <param name="FrozenActSnapshot">
    /// Optional isolated ACT profile for Full Test ACT; <c>null</c> when the component is not ACT.
    /// </param>
    public sealed record FullRunLaunchToken(
        string OwnerUid,
        long Generation,
        string RunId,
        int ComponentIndex,
        string AttemptId,
        FullRunActProfileSnapshot? FrozenActSnapshot = null);
}

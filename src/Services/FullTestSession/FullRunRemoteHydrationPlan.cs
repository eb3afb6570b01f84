/*
 * Holds the result of planning how a remote full-run record is hydrated: a disposition, the
 * record, and refusal text and detail. Writes and IsUpdateRequired are derived from the
 * disposition alone.
 */
namespace QuadeLia.Services.FullTestSession;

using QuadeLia.Models;

public sealed class FullRunRemoteHydrationPlan
{
    public FullRunRemoteHydrationDisposition Disposition { get; init; }
    public FullRunRecord Record { get; init; }
    public string Refusal { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool Writes => Disposition == FullRunRemoteHydrationDisposition.AdoptStored
        || Disposition == FullRunRemoteHydrationDisposition.Merge;
    public bool IsUpdateRequired => Disposition == FullRunRemoteHydrationDisposition.UpdateRequired;

    /// <summary>
    /// Record is left null, and a null detail becomes an empty string.
    /// </summary>
    internal static FullRunRemoteHydrationPlan Refused(string refusal, string detail = "")
    {
        return new FullRunRemoteHydrationPlan
        {
            Disposition = FullRunRemoteHydrationDisposition.Refused,
            Refusal = refusal,
            Detail = detail ?? string.Empty
        };
    }
}

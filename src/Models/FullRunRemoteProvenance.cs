/*
 * Carries revision, session timestamp, hash and status, conflicts, component counts and a
 * hydration time, each mapped by System.Text.Json to the camelCase key in its attribute.
 */
using System.Text.Json.Serialization;

namespace QuadeLia.Models;

public sealed class FullRunRemoteProvenance
{
    [JsonPropertyName("revision")]
    public int Revision { get; set; }

    [JsonPropertyName("sessionUpdatedAt")]
    public string SessionUpdatedAt { get; set; } = string.Empty;

    [JsonPropertyName("sessionHash")]
    public string SessionHash { get; set; } = string.Empty;

    [JsonPropertyName("sessionStatus")]
    public string SessionStatus { get; set; } = string.Empty;

    [JsonPropertyName("conflicts")]
    public List<FullRunRemoteConflict> Conflicts { get; set; } = [];

    [JsonPropertyName("componentsExpected")]
    public int ComponentsExpected { get; set; }

    [JsonPropertyName("componentsCompleted")]
    public int ComponentsCompleted { get; set; }

    [JsonPropertyName("conflictOverflow")]
    public int ConflictOverflow { get; set; }

    [JsonPropertyName("hydratedAtUtc")]
    public DateTime HydratedAtUtc { get; set; }
}

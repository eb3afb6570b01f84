using System.Collections.Generic;
using QuadeLia.Models;

namespace QuadeLia.Services;

/// <summary>Mounted simulator counts for one Full ASTB or OAR run (latest row per type).</summary>
public sealed class FullAstbUserProgressSimulatorSnapshotInput
{
    /// <summary>
    /// Each list defaults to an empty array, so readers can enumerate any of the four without a
    /// null check when the initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<DichoticListeningTestData> Dlt { get; init; } = System.Array.Empty<DichoticListeningTestData>();
    public IReadOnlyList<UAVTestData> Uav { get; init; } = System.Array.Empty<UAVTestData>();
    public IReadOnlyList<TerrainIdentificationTestData> Ti { get; init; } = System.Array.Empty<TerrainIdentificationTestData>();
    public IReadOnlyList<RearCockpitGameData> Rc { get; init; } = System.Array.Empty<RearCockpitGameData>();
}

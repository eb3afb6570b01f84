/*
 * Declares three SQLite-net row types, each keyed by SessionId: stored session results with their
 * JSON document and a cloud-push flag, queued telemetry payloads with owner and creation time, and
 * per-session accuracy and reaction targets.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

using SQLite;

[Table("ACTSessionResults")]
public sealed class ACTSessionResultEntity
{
    [PrimaryKey]
    public string SessionId { get; set; } = null!;
    public string DocumentJson { get; set; } = null!;
    public long DateTakenUtcMs { get; set; }
    public string Mode { get; set; } = null!;
    public string SourcePlatform { get; set; } = null!;
    public bool IsPushedToCloud { get; set; }
    /// <summary>
    /// Nullable columns let a result row exist without local target values.
    /// </summary>
    public int? LocalTargetAccuracyPct { get; set; }
    public int? LocalTargetReactionCentis { get; set; }
}

[Table("ACTTelemetryQueue")]
public sealed class ACTTelemetryQueueEntity
{
    [PrimaryKey]
    public string SessionId { get; set; } = null!;
    public string OwnerUid { get; set; } = null!;
    public string Mode { get; set; } = null!;
    public double CreatedAt { get; set; }
    public string PayloadJson { get; set; } = null!;
}

[Table("ACTSessionTargets")]
public sealed class ACTSessionTargetEntity
{
    [PrimaryKey]
    public string SessionId { get; set; } = null!;
    public int AccuracyPct { get; set; }
    public int ReactionCentis { get; set; }
}

using System.Text.Json.Serialization;

namespace QuadeLia.Models;

/// <summary>
/// JSON shape of the run-plan file; property names are fixed by the attributes, not by the C#
/// names.
/// </summary>
public sealed class AstbRunPlanDocument
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    /// <summary>April-style repo plan bump; optional until you add it to the file if needed.</summary>
    [JsonPropertyName("planVersion")]
    public int PlanVersion { get; set; }

    [JsonPropertyName("exam")]
    public string Exam { get; set; } = string.Empty;

    [JsonPropertyName("lockProfiles")]
    public Dictionary<string, Dictionary<string, object>>? LockProfiles { get; set; }

    [JsonPropertyName("components")]
    public List<RunPlanComponentDef> Components { get; set; } = new();

    [JsonPropertyName("presets")]
    public Dictionary<string, RunPlanPreset> Presets { get; set; } = new();
}

/// <summary>Keys matching _ASTB_RunPlan.json presets.</summary>
public static class RunPlanPresetKeys
{
    public const string All = "all";
    public const string Anit = "anit";
    public const string Acad = "acad";
    public const string Sims = "sims";
    public const string Oar = "oar";

    /// <summary>
    /// Leaves out Oar, so it is not offered as a full-scope choice.
    /// </summary>
    public static readonly IReadOnlyList<string> FullAstbScopeOptions = new[] { All, Anit, Acad, Sims };
}

/// <summary>One component of the run plan: its code, kind (academic or simulator) and optional lock profile.</summary>
public sealed class RunPlanComponentDef
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("lockProfile")]
    public string? LockProfile { get; set; }

    [JsonPropertyName("estimateMinutes")]
    public int? EstimateMinutes { get; set; }
}

/// <summary>A preset of the run plan: its title, choice label and component order.</summary>
public sealed class RunPlanPreset
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("choice")]
    public string Choice { get; set; } = string.Empty;

    [JsonPropertyName("order")]
    public List<string> Order { get; set; } = new();
}

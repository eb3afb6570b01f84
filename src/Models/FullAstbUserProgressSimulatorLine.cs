using System;
using System.Collections.Generic;

namespace QuadeLia.Models;

/// <summary>Simulator row inside a merged User Progress session card (Mobile Info on iOS).</summary>
public sealed class FullAstbUserProgressSimulatorLine
{
    public DateTime DateTaken { get; init; }
    public string PlanCode { get; init; } = string.Empty;
    public string Line1 { get; init; } = string.Empty;
    public string Line2 { get; init; } = string.Empty;
    public IReadOnlyList<string> MoreLines { get; init; } = Array.Empty<string>();
    public string BorderColorHex { get; init; } = "#999999";
}

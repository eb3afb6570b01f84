namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// Imported with <c>using static</c> by the progress sync manager; it calls no member of it yet,
/// so the class holds none.
/// </summary>
public static class ACTRawLogClassifier
{
}

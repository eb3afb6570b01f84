namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Models;

/// <summary>
/// The ear whose numbers the candidate answers. Left and Right are 0 and 1, so a random 0 or 1
/// cast to this enum picks an ear; Random is resolved to one of them before a session starts.
/// </summary>
public enum PreferredTGTEar
{
    Left,
    Right,
    Random
}

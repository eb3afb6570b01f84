namespace QuadeLia.Views.Tests.PBM.ACTSimulator;

/// <summary>One screen of the ACT simulator that ACTSimulatorView presents; it is torn down before
/// the next one is shown, so it must stop its timers, input and callbacks there.</summary>
public interface IACTScene
{
    void TearDown();
}

namespace QuadeLia.Views.Tests.PBM.ControllerMapping.Models
{
    /// <summary>
    /// The simulator whose menu opened the controller mapping window.
    /// </summary>
    public enum SimulatorType
    {
        DLT,
        RC
    }
}

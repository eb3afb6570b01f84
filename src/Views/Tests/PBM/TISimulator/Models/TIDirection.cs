namespace QuadeLia.Views.Tests.PBM.TISimulator.Models
{
    /// <summary>
    /// The twelve compass directions of the TI simulator, clockwise from north.
    /// </summary>
    public enum TIDirection
    {
        N,
        NNE,
        ENE,
        E,
        ESE,
        SSE,
        S,
        SSW,
        WSW,
        W,
        WNW,
        NNW
    }
}

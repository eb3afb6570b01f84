/*
 * Maps each TIDirection member listed in the switch to its compass abbreviation for display; any
 * other value, such as an integer cast to TIDirection that no member defines, yields "?".
 */
namespace QuadeLia.Views.Tests.PBM.TISimulator.Models
{
    public static class TIDirectionExtensions
    {
        public static string ToCompassText(this TIDirection direction)
        {
            // The result is the member name spelled out as display text.
            return direction switch
            {
                TIDirection.N => "N",
                TIDirection.NNE => "NNE",
                TIDirection.ENE => "ENE",
                TIDirection.E => "E",
                TIDirection.ESE => "ESE",
                TIDirection.SSE => "SSE",
                TIDirection.S => "S",
                TIDirection.SSW => "SSW",
                TIDirection.WSW => "WSW",
                TIDirection.W => "W",
                TIDirection.WNW => "WNW",
                TIDirection.NNW => "NNW",
                _ => "?"
            };
        }
    }
}

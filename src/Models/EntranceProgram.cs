/*
 * Seven entrance program codes, kept as bare abbreviations without display labels.
 */
namespace QuadeLia.Models
{
    public enum EntranceProgram
    {
        OCS,
        ROTC,
        USNA,
        PLC,
        CSPI,
        USCGA,
        USMMA
    }
}

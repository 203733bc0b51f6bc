/*
 * Internal enum of AAC payload framings: raw data, ADTS, ADIF and LOAS/LATM.
 */
namespace com.daldator.eqall.windows.Model
{
    internal enum AacPayloadType
    {
        RawData,
        Adts,
        Adif,
        LoasLatm,
    }
}

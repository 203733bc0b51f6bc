namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// Kind of a programmable key. Blf and Speed are the same kinds as BLF and Speeddial.
    /// </summary>
    public enum MpkType
    {
        Invalid,
        BLF,
        Speeddial,
        Hold,
        Line,
        VoiceMail,
        Monitor,
        Pickup,
        Icom,
        Busy,
        Blf = BLF,
        Speed = Speeddial
    }
}

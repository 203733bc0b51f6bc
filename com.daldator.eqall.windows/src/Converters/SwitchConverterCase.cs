namespace com.daldator.eqall.windows.Converters
{
    /// <summary>
    /// One case of a SwitchConverter: a value whose text equals When converts to Then.
    /// </summary>
    public class SwitchConverterCase
    {
        public string When { get; set; }

        public object Then { get; set; }
    }
}

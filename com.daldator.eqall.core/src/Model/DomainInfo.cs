namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A SIP server of a line. Port 0 means the line's proxy port.
    /// </summary>
    public class DomainInfo
    {
        public string Domain { get; set; }
        public int Port { get; set; }
    }
}

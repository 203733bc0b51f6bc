namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// What the engine needs to register one line. The engine hands back the very instance it
    /// was given, so instances are compared by reference.
    /// </summary>
    public class LinphoneConfiguration
    {
        public string AccountId { get; set; }
        public bool IsPrimary { get; set; }
        public string Username { get; set; }
        public string AuthID { get; set; }
        public string Realm { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string Transport { get; set; }
        public bool EnableSTUN { get; set; }
        public string STUNAddress { get; set; }
        public int STUNPort { get; set; }
        public bool EnableAVPF { get; set; }
        public int Expires { get; set; }
        public string OutboundProxyAddress { get; set; }
        public int OutboundProxyPort { get; set; }
    }
}

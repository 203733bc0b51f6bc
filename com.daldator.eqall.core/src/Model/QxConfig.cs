/*
 * Carries provisioning data for one line and moves it into an Account. NormalizeValues trims text,
 * drops blank servers and keys, and fills in defaults. UpdateAccountFromConfig then copies the
 * values over: servers are parsed into DomainInfo entries, and the srtp text and key types are
 * parsed into enums. Run NormalizeValues first, because the STUN port cast and the outbound proxy
 * port rely on the defaults it puts in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// The line settings sent by the provisioning server (JSON, one member per key).
    /// sip_servers holds "host" or "host:port" entries; a server without a port uses
    /// sip_server_port.
    /// </summary>
    public class QxConfig
    {
        /// <summary>
        /// The only transports kept; any other value becomes UDP.
        /// </summary>
        private static readonly string[] Transports = { "UDP", "TCP", "TLS", "DTLS" };

        public string unit_id { get; set; }
        public string sip_display_name { get; set; }
        public string sip_auth_username { get; set; }
        public string sip_auth_password { get; set; }
        public string sip_auth_id { get; set; }
        public string sip_realm { get; set; }
        public List<string> sip_servers { get; set; }
        public int sip_server_port { get; set; }
        public string sip_transport { get; set; }
        public int sip_expires { get; set; }
        public bool stun_enabled { get; set; }
        public string stun_server { get; set; }
        public int stun_port { get; set; }
        public string outbound_proxy { get; set; }
        public int outbound_proxy_port { get; set; }
        public bool dtmf_rfc2833 { get; set; }
        public bool dtmf_sip_info { get; set; }
        public bool avpf { get; set; }
        public bool line_appearance { get; set; }
        public string srtp { get; set; }
        public bool srtp_mandatory { get; set; }
        public List<QxMpk> mpk { get; set; }

        /// <summary>
        /// Trims the text values, drops empty servers and keys, and puts defaults in place of
        /// missing transport, ports and expiry.
        /// </summary>
        public void NormalizeValues()
        {
            sip_auth_username = sip_auth_username?.Trim();
            sip_auth_password = sip_auth_password?.Trim();
            // A null list becomes empty, and entries that are null or whitespace are dropped, so
            // ParseServer only sees trimmed, non-empty text.
            sip_servers = (sip_servers ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim()).ToList();
            // Upper-casing before the check lets " tls" pass as "TLS", while "SCTP" or an empty
            // value falls back to "UDP".
            sip_transport = (sip_transport ?? string.Empty).Trim().ToUpperInvariant();
            if (!Transports.Contains(sip_transport))
                sip_transport = "UDP";
            // The transport is settled first, so a TLS line without a port gets 5061 and every
            // other line gets 5060.
            if (sip_server_port <= 0)
                sip_server_port = (sip_transport == "TLS") ? 5061 : 5060;
            if (sip_expires <= 0)
                sip_expires = 3600;
            stun_server = stun_server?.Trim();
            // Keeps the port within the range of the ushort cast in UpdateAccountFromConfig; 0 or
            // 70000 both become 3478.
            if (stun_port <= 0 || stun_port > ushort.MaxValue)
                stun_port = 3478;
            outbound_proxy = outbound_proxy?.Trim();
            // Runs after the server port default, so the proxy port is never left at 0.
            if (outbound_proxy_port <= 0)
                outbound_proxy_port = sip_server_port;
            // Keys that are null or have a blank value are dropped, which leaves every remaining
            // value non-null for the Trim below.
            mpk = (mpk ?? new List<QxMpk>()).Where(k => k != null && !string.IsNullOrWhiteSpace(k.value)).ToList();
            foreach (QxMpk key in mpk)
            {
                key.value = key.value.Trim();
                key.type = key.type?.Trim();
            }
        }

        /// <summary>
        /// Copies the settings into the account. Servers become the line's domains, keys its
        /// programmable keys (an unknown key type becomes Invalid).
        /// </summary>
        public void UpdateAccountFromConfig(Account account)
        {
            account.UnitID = unit_id;
            // An empty display name from the server keeps the one the account already has.
            if (!string.IsNullOrEmpty(sip_display_name))
                account.DisplayName = sip_display_name;
            account.RegistrationUser = sip_auth_username;
            account.RegistrationPassword = sip_auth_password;
            account.AuthID = sip_auth_id;
            account.Realm = sip_realm;
            account.ProxyPort = sip_server_port;
            // For example, "pbx.example.com:5070" becomes Domain "pbx.example.com" with Port 5070,
            // and "pbx.example.com" gets Port 0.
            account.AvailableDomains = (sip_servers ?? new List<string>()).Select(ParseServer).ToList();
            account.Transport = sip_transport;
            account.SipExpirationTime = sip_expires;
            account.EnableSTUN = stun_enabled;
            account.STUNAddress = stun_server;
            // This cast needs stun_port already bounded by NormalizeValues.
            account.STUNPort = (ushort)stun_port;
            // The outbound proxy is switched on only when an address was provided.
            account.UseOutboundProxy = !string.IsNullOrEmpty(outbound_proxy);
            account.OutboundProxyAddress = outbound_proxy;
            account.OutboundProxyPort = outbound_proxy_port;
            account.UseRFC2833ForDtmf = dtmf_rfc2833;
            account.UseDtmfAsSIPInfo = dtmf_sip_info;
            account.EnableAVPF = avpf;
            account.LineAppearance = line_appearance;
            account.MandatorySecure = srtp_mandatory;
            // Matching ignores case; a null or unknown srtp text leaves the line without media
            // encryption.
            account.MediaEncryptionType = Enum.TryParse(srtp, true, out MediaEncryption encryption) ? encryption : MediaEncryption.None;
            // Matching ignores case, so "blf" and "speed" map to BLF and Speeddial through their
            // aliases.
            account.MpkItems = (mpk ?? new List<QxMpk>()).Select(k => new MultiProgrammableKey
            {
                Category = Enum.TryParse(k.type, true, out MpkType type) ? type : MpkType.Invalid,
                Value = k.value
            }).ToList();
        }

        private static DomainInfo ParseServer(string server)
        {
            // The last colon splits off the port. A colon at index 0 and a suffix that is not a
            // number both leave the whole text as the domain: ":5060" and "host:abc" get Port 0.
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out int port))
                return new DomainInfo { Domain = server.Substring(0, colon), Port = port };
            return new DomainInfo { Domain = server, Port = 0 };
        }
    }

    /// <summary>
    /// One programmable key in the provisioning data.
    /// </summary>
    public class QxMpk
    {
        /// <summary>
        /// type is matched against MpkType names, ignoring case, in UpdateAccountFromConfig.
        /// </summary>
        public string type { get; set; }
        public string value { get; set; }
    }
}

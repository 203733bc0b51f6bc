/*
 * Checks that a provisioned QxConfig is copied onto an Account once NormalizeValues has run. The
 * expected result has a trimmed user, the blank server dropped, TLS defaults, SRTP, the outbound
 * proxy and three typed programmable keys.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace com.daldator.eqall.tests
{
    public class CoreTypesTests
    {
        [Fact]
        public void ProvisionedSettingsAreAppliedToTheLine()
        {
            var config = new QxConfig
            {
                sip_auth_username = " 1001 ",
                sip_servers = new List<string> { "pbx1.example:5080", " ", "pbx2.example" },
                sip_transport = "tls",
                srtp = "srtp",
                outbound_proxy = "proxy.example",
                mpk = new List<QxMpk> { new QxMpk { type = "blf", value = "201" }, new QxMpk { type = "speed", value = " 202" }, new QxMpk { type = "bogus", value = "203" } }
            };
            // NormalizeValues runs before UpdateAccountFromConfig. Values such as " 1001 " and "
            // 202" are then expected to arrive trimmed.
            config.NormalizeValues();
            var account = new Account();
            config.UpdateAccountFromConfig(account);

            Assert.Equal("1001", account.RegistrationUser);
            // Each domain is rendered as Domain:Port. The blank entry is expected to yield no
            // domain, and pbx2.example, given without a port, is expected with port 0.
            Assert.Equal(new[] { "pbx1.example:5080", "pbx2.example:0" }, account.AvailableDomains.Select(d => d.Domain + ":" + d.Port));
            // The config gives only "tls", yet the line is expected to get TLS, proxy port 5061
            // and a 3600 second expiry.
            Assert.Equal(("TLS", 5061, 3600), (account.Transport, account.ProxyPort, account.SipExpirationTime));
            Assert.Equal(MediaEncryption.SRTP, account.MediaEncryptionType);
            Assert.Equal(("proxy.example", 5061), (account.OutboundProxyAddress, account.OutboundProxyPort));
            Assert.True(account.UseOutboundProxy);
            // An unknown type such as "bogus" becomes Invalid rather than being dropped, so all
            // three keys stay in order.
            Assert.Equal(new List<MpkType> { MpkType.BLF, MpkType.Speeddial, MpkType.Invalid }, account.MpkItems.Select(k => k.Category).ToList());
            Assert.Equal("202", account.MpkItems[1].Value);
        }

    }
}

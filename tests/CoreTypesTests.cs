using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace com.daldator.eqall.tests
{
    public class CoreTypesTests
    {
        [Fact]
        public void PlaceCall_DialPadNumberOrSipAddressGivesTheUserToCall()
        {
            // ServiceManager.MakeCall / TransferCall: parse, then trim the user part.
            Assert.True(Tools.ParseSipAddress("555-12 34", out string user, out string host, out int port));
            Assert.Equal(("", 0), (host, port));
            Assert.Equal("5551234", Tools.TrimUsername(user));

            Assert.True(Tools.ParseSipAddress("sip:1002@pbx.example:5070", out user, out host, out port));
            Assert.Equal(("1002", "pbx.example", 5070), (user, host, port));

            // A blank dial string is not transferred.
            Assert.False(Tools.ParseSipAddress(" ", out user, out host, out port));
        }

        [Fact]
        public void CallHistory_RecordUserMatchedToContactsByItsUserPart()
        {
            Assert.Equal("john-doe", Tools.TrimUsername("sip:john-doe@pbx.example", ""));
        }

        [Fact]
        public void MissedCallsSeen_StoredAsEpochSeconds()
        {
            Assert.Equal(86400, Tools.ToEpoch(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), DateTimeKind.Utc));
        }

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
            config.NormalizeValues();
            var account = new Account();
            config.UpdateAccountFromConfig(account);

            Assert.Equal("1001", account.RegistrationUser);
            Assert.Equal(new[] { "pbx1.example:5080", "pbx2.example:0" }, account.AvailableDomains.Select(d => d.Domain + ":" + d.Port));
            Assert.Equal(("TLS", 5061, 3600), (account.Transport, account.ProxyPort, account.SipExpirationTime));
            Assert.Equal(MediaEncryption.SRTP, account.MediaEncryptionType);
            Assert.Equal(("proxy.example", 5061), (account.OutboundProxyAddress, account.OutboundProxyPort));
            Assert.True(account.UseOutboundProxy);
            Assert.Equal(new List<MpkType> { MpkType.BLF, MpkType.Speeddial, MpkType.Invalid }, account.MpkItems.Select(k => k.Category).ToList());
            Assert.Equal("202", account.MpkItems[1].Value);
        }

        [Fact]
        public void NamesWrittenTwoWaysMeanOneValue()
        {
            // MPK keys (ServiceManager vs MPKViewModel), history states (list vs entry), chat
            // direction (list vs converter), registration (MainControllerViewModel vs the rest).
            Assert.Equal(MpkType.Speeddial, MpkType.Speed);
            Assert.Equal(MpkType.BLF, MpkType.Blf);
            Assert.Equal(CDRState.Unanswered, CDRState.MISSED);
            Assert.Equal(CDRState.Failed, CDRState.FAILED);
            Assert.Equal(MessageDirection.Outgoing, MessageDirection.OUTBOUND);
            Assert.Equal(RegistrationState.Ok, RegistrationState.RegistrationOk);
        }
    }
}

/*
 * Checks the core services one at a time: clearing call history, resending chat, configuration
 * storage, stored lines, personal and Outlook contacts, and the provisioning and phonebook web
 * requests. Each test owns a TestServiceManager whose Root folder holds the stored files, and a
 * new manager over the same Root reads them back as after a restart. The call and chat tests start
 * the Linphone service and register the single line in LinesFile. The web tests write files named
 * after a line into Root and start a ProvisioningServer over that folder on a free loopback port.
 * They then call JsonWebRequest and XMLWebRequest against that server.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.stubs.provisioning;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace com.daldator.eqall.tests
{
    public class CoreServicesTests
    {
        // The example line of the README.
        private const string LinesFile =
            "<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>1001</RegistrationUser>" +
            "<RegistrationPassword>secret</RegistrationPassword><DefaultDomain>pbx.example</DefaultDomain>" +
            "<ProxyPort>5060</ProxyPort><AvailableDomains><DomainInfo><Domain>pbx.example</Domain><Port>5060</Port></DomainInfo></AvailableDomains>" +
            "<ProvisioningURI>http://127.0.0.1:8080/api/v1/provisioning/line1</ProvisioningURI>" +
            "<IsEnabled>true</IsEnabled><Transport>UDP</Transport></Account></Accounts>";

        [Fact]
        public void HistoryClearedByState_WithABulkEvent()
        {
            using (var sm = new TestServiceManager())
            {
                var core = StartLine(sm);
                var recorded = new ManualResetEventSlim();
                sm.HistoryService.OnCallHistoryEvent += (s, e) => { if (e.historyEventType == HistoryEventTypes.Add) recorded.Set(); };
                sm.HistoryService.Start();
                // One unanswered call from 1002 on the default proxy. The test waits for its Add
                // event before it reads the history.
                core.RemoteHangUp(core.RemoteRingIn(core.DefaultProxy, "sip:1002@pbx.example", false));
                Assert.True(recorded.Wait(5000));

                var record = sm.HistoryService.AllCallsEvents.Single();
                CDREventArgs bulk = null;
                // This handler keeps only the last event raised, so the assertion below checks how
                // the final clear was announced.
                sm.HistoryService.OnCallHistoryEvent += (s, e) => bulk = e;
                // Clearing Answered leaves the unanswered record in place. Clearing Unanswered
                // then removes it, and that clear is announced with a single Bulk event.
                sm.HistoryService.ClearCallsItems(record.Account, CDRState.Answered);
                Assert.Single(sm.HistoryService.AllCallsEvents);
                sm.HistoryService.ClearCallsItems(record.Account, CDRState.Unanswered);
                Assert.Empty(sm.HistoryService.AllCallsEvents);
                Assert.Equal(HistoryEventTypes.Bulk, bulk.historyEventType);
                sm.LinphoneService.Stop();
            }
        }

        [Fact]
        public void MessageNotDelivered_IsResentAndDelivered()
        {
            using (var sm = new TestServiceManager())
            {
                var core = StartLine(sm);
                var chats = sm.ChatService;
                chats.Start();
                // Start is called a second time, and the send and resend below still work
                // afterwards.
                chats.Start();
                var chat = chats.FindOrCreateChat(sm.AccountService.FindAccount("line1"), "pbx.example", "1002");

                // While the far end refuses messages, the composed message must reach
                // ChatMessageState.Faiure within five seconds.
                core.RemoteAcceptsMessages = false;
                chats.ComposeAndSendMessage(chat, "hello", "1002@pbx.example:5060", 5060);
                // The message just composed is the last one in the chat, and the test keeps that
                // same object for the resend.
                var sent = chat.Messages.Last();
                Assert.True(SpinWait.SpinUntil(() => sent.State == ChatMessageState.Faiure, 5000));
                core.RemoteAcceptsMessages = true;
                // The same message object is resent once the far end accepts messages, and its
                // State moves on to Delivered.
                chats.ResendChatMessage(sent);
                Assert.True(SpinWait.SpinUntil(() => sent.State == ChatMessageState.Delivered, 5000));
                sm.LinphoneService.Stop();
            }
        }

        // A stored line registered with the engine stand-in; the stand-in's engine for the far end.
        private static SipEngine.Core StartLine(TestServiceManager sm)
        {
            sm.LinphoneService.Start();
            return sm.RegisterLines(LinesFile);
        }

        [Fact]
        public void SettingSavedIsReadBackAfterRestart_UnderItsOtherName()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ConfigurationService.Start();
                // The value is written under DEFAULT_VIDEO and PREF_VID_DEVICE and read back under
                // Main and Camera. The test expects both names to reach one stored value.
                sm.ConfigurationService.Set(ConfSection.DEFAULT_VIDEO, ConfEntry.PREF_VID_DEVICE, "cam2");
                sm.ConfigurationService.Set(ConfSection.Main, ConfEntry.LoadOutlookContacts, false);
                // Stop comes before a new manager reads the folder, so the values must be on disk
                // by then.
                sm.ConfigurationService.Stop();

                var restarted = new TestServiceManager(sm.Root).ConfigurationService;
                restarted.Start();
                Assert.Equal("cam2", restarted.Get(ConfSection.Main, ConfEntry.Camera, "DefaultDevice"));
                Assert.False(restarted.Get(ConfSection.Main, ConfEntry.LoadOutlookContacts, true));
                // After Reset, the Camera entry gives its default argument again.
                restarted.Reset();
                Assert.Equal("DefaultDevice", restarted.Get(ConfSection.Main, ConfEntry.Camera, "DefaultDevice"));
            }
        }

        [Fact]
        public void MissingOrUnreadableSettingGivesItsDefault()
        {
            using (var sm = new TestServiceManager())
            {
                // The stored file is cut off and holds maybe for a boolean.
                File.WriteAllText(sm.BuildStoragePath("Configuration.xml"), "<Configuration><Main><LoadOutlookContacts>maybe</LoadOutlookContacts>");
                sm.ConfigurationService.Start();
                // A missing entry gives the passed default, 100. The unreadable maybe gives the
                // passed default, true, with no exception.
                Assert.Equal("100", sm.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.MICG_PCT, "100"));
                Assert.True(sm.ConfigurationService.Get(ConfSection.Main, ConfEntry.LoadOutlookContacts, true));
            }
        }

        [Fact]
        public void LineStoredDisabledAndDeleted()
        {
            using (var sm = new TestServiceManager())
            {
                File.WriteAllText(sm.BuildStoragePath("Accounts.xml"), LinesFile);
                sm.AccountService.Start();
                var line = sm.AccountService.FindAccount("line1");
                Assert.Equal("1001", line.RegistrationUser);
                Assert.Single(sm.AccountService.GetEnabledAccounts());

                // Each change appends the sender and then the new enabled flag.
                var changes = new List<object>();
                sm.AccountService.OnAccountActivityChanged += (s, enabled) => { changes.Add(s); changes.Add(enabled); };
                line.IsEnabled = false;
                sm.AccountService.Save();
                // A second Save with nothing changed raises nothing more, so exactly one pair is
                // recorded.
                sm.AccountService.Save();
                Assert.Equal(new object[] { line, false }, changes);

                var restarted = new TestServiceManager(sm.Root).AccountService;
                restarted.Start();
                Assert.False(restarted.FindAccount("line1").IsEnabled);
                Assert.Empty(restarted.GetEnabledAccounts());
                // The line object from the first manager is passed to the restarted service. After
                // a further restart the stored list is empty.
                restarted.DeleteAccount(line, true);

                restarted = new TestServiceManager(sm.Root).AccountService;
                restarted.Start();
                Assert.Empty(restarted.GetAccountsList());
            }
        }

        [Fact]
        public void ContactAddedEditedMadeFavouriteDeleted()
        {
            using (var sm = new TestServiceManager())
            {
                var contacts = sm.ContactService;
                var events = new List<string>();
                contacts.ContactAdded += (s, e) => events.Add("added " + e.Contact.ID);
                contacts.ContactChanged += (s, e) => events.Add("changed " + e.Contact.ID);
                contacts.ContactRemoved += (s, e) => events.Add("removed " + e.contactId.ID);
                contacts.FavoriteOptionUpdated += (s, e) => events.Add("favourite " + e.Phone);
                contacts.Start();

                contacts.AddLinphoneContact("Ann Lee", "1002", "pbx.example");
                var ann = contacts.FindPersonalContact("1002");
                // A two-word full name is split into first and last names.
                Assert.Equal("Lee", ann.Lastname);
                contacts.EditLinphoneContact(ann, "Ann Smith", "1003", "pbx.example");
                // Favourites are keyed by the contact's LinphoneRefKey and the number.
                contacts.UpdateFavoriteOption(ann.LinphoneRefKey, "1003", true);

                var restarted = new TestServiceManager(sm.Root).ContactService;
                restarted.Start();
                // A contact's ID is its number and domain, so the edit moves it from 1002 to 1003.
                var stored = restarted.FindContact(new ContactID("1003@pbx.example"));
                Assert.Equal("Ann Smith", stored.Fullname);
                // Stored favourite flags are applied to the given contacts, and the single number
                // comes back marked.
                restarted.LoadFavoriteOptions(restarted.Contacts, false);
                Assert.True(stored.PhoneNumbers.Single().IsFavorite);

                contacts.DeleteLinphoneContact(ann);
                // IDs follow the number: the add is under 1002, and the change and the removal are
                // under 1003. Marking a favourite raises only FavoriteOptionUpdated, not
                // ContactChanged.
                Assert.Equal(new[] { "added 1002@pbx.example", "changed 1003@pbx.example", "favourite 1003", "removed 1003@pbx.example" }, events);
                Assert.Empty(contacts.Contacts);
            }
        }

        [Fact]
        public void ContactWithoutNameShowsItsNumber_WithoutNumberIsNotAdded()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ContactService.Start();
                // A blank name still adds the contact, which shows its number. An empty number
                // adds nothing, so Single holds.
                sm.ContactService.AddLinphoneContact(" ", "1004", "pbx.example");
                sm.ContactService.AddLinphoneContact("No Number", "", "pbx.example");
                Assert.Equal("1004", sm.ContactService.Contacts.Single().ContactName_ForUI);
            }
        }

        [Fact]
        public void OutlookContactsLoadedAndRemoved()
        {
            using (var sm = new TestServiceManager())
            {
                // Goes through the Outlook interop default contacts folder and empties it first,
                // so only the one added contact is loaded.
                var folder = new Outlook.Application().GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
                folder.Items.Clear();
                folder.Items.Add(new Outlook.ContactItem { FirstName = "Cy", LastName = "Ray", MobileTelephoneNumber = "0701234" });
                var loaded = new ManualResetEventSlim();
                var removed = new List<string>();
                sm.ContactService.OutlookContactsLoadCompleted += (s, e) => loaded.Set();
                sm.ContactService.ContactRemoved += (s, e) => removed.Add(e.contactId.ID);

                sm.ContactService.LoadOutlookContacts(true);
                Assert.True(loaded.Wait(5000));
                var cy = sm.ContactService.OutlookContacts.Single();
                Assert.Equal(new[] { "0701234" }, cy.PhoneNumbers.Select(n => n.Number));
                // Removing the Outlook contacts raises ContactRemoved once, with the loaded
                // contact's ID.
                sm.ContactService.RemoveContacts(ContactType.OutLook);
                Assert.Empty(sm.ContactService.OutlookContacts);
                Assert.Equal(new[] { cy.ID }, removed);
            }
        }

        [Fact]
        public async Task ProvisioningAndPhonebookFetchedFromServer()
        {
            using (var sm = new TestServiceManager())
            using (var server = StartServer(sm.Root))
            {
                // The server is given Root. The test expects provisioning/line1 to answer with
                // line1.json and the phonebook request with token line1 to answer with line1.xml.
                File.WriteAllText(Path.Combine(sm.Root, "line1.json"),
                    "{\"sip_auth_username\":\"1001\",\"sip_auth_password\":\"pw\",\"sip_server_port\":5062,\"sip_servers\":[\"pbx.example\"]}");
                File.WriteAllText(Path.Combine(sm.Root, "line1.xml"),
                    "<Phonebook><Item><FirstName>Ann</FirstName><LastName>Lee</LastName><OfficeNumber>1002</OfficeNumber></Item></Phonebook>");
                string host = $"http://127.0.0.1:{server.Port}";

                // The JSON fields map onto the result as they stand, for example sip_server_port
                // 5062 and a single server.
                var config = await JsonWebRequest.MakeConfigurationWebRequestAsync(host + "/api/v1/provisioning/line1");
                Assert.Equal("1001", config.sip_auth_username);
                Assert.Equal(5062, config.sip_server_port);
                Assert.Equal("pbx.example", config.sip_servers.Single());

                var phonebook = await XMLWebRequest.MakePostWebRequestAsync<Phonebook>(host + "/api/v1/phonebook/request", "{\"token\":\"line1\"}");
                Assert.Equal("1002", phonebook.Items.Single().OfficeNumber);
            }
        }

        [Fact]
        public async Task UnknownLineIsLineNotFound_BadAnswerIsInvalidData()
        {
            using (var sm = new TestServiceManager())
            using (var server = StartServer(sm.Root))
            {
                File.WriteAllText(Path.Combine(sm.Root, "broken.json"), "{ not json");
                string uri = $"http://127.0.0.1:{server.Port}/api/v1/provisioning/";
                // A line with no file fails as LineNotFoundException with no inner exception. An
                // unparsable answer fails as InvalidData.
                var missing = await Assert.ThrowsAsync<JsonException>(() => JsonWebRequest.MakeConfigurationWebRequestAsync(uri + "gone"));
                Assert.Equal(ExceptionType.LineNotFoundException, missing.jsonExceptionType);
                Assert.Null(missing.InnerException);
                var broken = await Assert.ThrowsAsync<JsonException>(() => JsonWebRequest.MakeConfigurationWebRequestAsync(uri + "broken"));
                Assert.Equal(ExceptionType.InvalidData, broken.jsonExceptionType);
            }
        }

        private static ProvisioningServer StartServer(string folder)
        {
            // Port 0 lets the system pick a free loopback port. The port is read, the listener is
            // released, and the server is started on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new ProvisioningServer(port, folder);
            server.Start();
            return server;
        }
    }
}

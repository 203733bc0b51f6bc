/*
 * Drives the contact and call-history services the same way the contacts and recents pages call
 * them, and drives PhoneNumberViewModel directly. Each test owns a TestServiceManager over its own
 * Root folder. A second manager built over the same Root reads back what the first one stored, as
 * after a program restart. The history tests start the Linphone service and register the two lines
 * in LinesFile through RegisterLines. They then ring in and hang up on one chosen proxy of the
 * returned core, so an unanswered call appears on that line. Handlers capture the events the
 * services raise, and each test waits up to five seconds for them before it reads AllCallsEvents
 * or contact state.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// The contacts and recents pages: their view models need WPF, so each job goes through the
    /// services as those view models call them (and through PhoneNumberViewModel, which loads).
    /// </summary>
    public class ContactsHistoryTests
    {
        /// <summary>
        /// Two enabled UDP lines on one domain: line1 registers as 1001 and line2 as 2001.
        /// MissedCall picks a proxy by these user values, so the two values must stay distinct.
        /// </summary>
        private static readonly string LinesFile = "<Accounts>" + Line("line1", "1001") + Line("line2", "2001") + "</Accounts>";

        /// <summary>
        /// Inserts id and user into the element text as given, with no escaping, so they must be
        /// plain XML text.
        /// </summary>
        private static string Line(string id, string user)
        {
            return $"<Account><AccountID>{id}</AccountID><RegistrationUser>{user}</RegistrationUser><DefaultDomain>pbx.example</DefaultDomain>" +
                   "<DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled><Transport>UDP</Transport></Account>";
        }

        [Fact]
        public void ContactList_PersonalContactsAnnouncedAgainOnceTheLinesAreLoaded()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ContactService.Start();
                sm.ContactService.AddLinphoneContact("Ann Lee", "1002", "pbx.example");

                // The restarted manager starts ContactService while its Root still has no
                // Accounts.xml, so the first load finishes with no lines known.
                var restarted = new TestServiceManager(sm.Root);
                int loads = 0;
                restarted.ContactService.LinphoneContactsLoadCompleted += (s, e) => loads++;
                restarted.ContactService.Start();
                // The lines file is written only after ContactService.Start. AccountService.Start
                // is therefore what triggers the second LinphoneContactsLoadCompleted.
                File.WriteAllText(restarted.BuildStoragePath("Accounts.xml"), LinesFile);
                restarted.AccountService.Start();
                // Two loads: one from Start and one repeated after the lines load. The stored
                // personal contact still has its single number 1002 afterwards.
                Assert.Equal(2, loads);
                Assert.Equal("1002", restarted.ContactService.Contacts.Single(c => c.IsPersonal).PhoneNumbers.Single().Number);
            }
        }

        [Fact]
        public void AddContactWithAvatar_NumberMatchingNoContactIsAddedWithItsPicture()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ContactService.Start();
                // No personal contact has 1002 yet, so AddLinphoneContact takes the path for a new
                // number.
                Assert.Null(sm.ContactService.FindPersonalContact("1002"));
                // The form saves the thumbnail under the number before it adds the contact.
                string picture = sm.BuildContactsCachePath("1002.png");
                File.WriteAllBytes(picture, new byte[] { 1 });
                ContactEventArgs added = null;
                sm.ContactService.ContactAdded += (s, e) => added = e;
                sm.ContactService.AddLinphoneContact("Ann Lee", "1002", "pbx.example");
                // The event reports the added contact as persistent, and the found contact's
                // Avatar is the cache file named after its number, 1002.png.
                Assert.True(added.Persistent);
                Assert.Equal(picture, sm.ContactService.FindContact(added.Contact).Avatar);
            }
        }

        [Fact]
        public void EditContactNumber_ThePictureFollowsTheNumber()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ContactService.Start();
                File.WriteAllBytes(sm.BuildContactsCachePath("1002.png"), new byte[] { 1 });
                sm.ContactService.AddLinphoneContact("Ann Lee", "1002", "pbx.example");
                // The number changes from 1002 to 1003 while a picture exists only under 1002.png.
                sm.ContactService.EditLinphoneContact(sm.ContactService.FindPersonalContact("1002"), "Ann Lee", "1003", "pbx.example");

                var restarted = new TestServiceManager(sm.Root).ContactService;
                restarted.Start();
                // Both managers share Root, so sm's cache path equals the restarted one. After the
                // restart the contact is found under 1003 and its Avatar is 1003.png.
                Assert.Equal(sm.BuildContactsCachePath("1003.png"), restarted.FindPersonalContact("1003").Avatar);
            }
        }

        [Fact]
        public void CallOrChatFromNumber_RaisesTheRequestsWithThatNumber()
        {
            var number = new PhoneNumberViewModel("1002", PhoneType.Mobile);
            MakeCallEventArgs call = null;
            StartChatEventArgs chat = null;
            // Handlers registered through these methods are what receive the requests raised by
            // MakeCallCommand and SendMessageCommand.
            number.AddMakeCallMethod((s, e) => call = e);
            number.AddStartChatMethod((s, e) => chat = e);
            number.MakeCallCommand.Execute(null);
            number.SendMessageCommand.Execute(null);
            // Both requests carry the view model's number unchanged, and the call starts without
            // video.
            Assert.Equal("1002", call.DialString);
            Assert.False(call.IsVideoOn);
            Assert.Equal("1002", chat.Receiver);
        }

        [Fact]
        public void FavouriteAndDefaultNumberStored_PhoneBookEntryGetsThemBackAfterRestart()
        {
            using (var sm = new TestServiceManager())
            {
                sm.ContactService.Start();
                // 1002 is marked and then unmarked, while 0701 stays marked and becomes the
                // default. After the restart only 0701 should come back as a favourite.
                sm.ContactService.UpdateFavoriteOption("AnnLee", "1002", true);
                sm.ContactService.UpdateFavoriteOption("AnnLee", "0701", true);
                sm.ContactService.UpdateFavoriteOption("AnnLee", "1002", false);
                sm.ContactService.UpdateDefaultNumberOption("AnnLee", "0701");

                var restarted = new TestServiceManager(sm.Root).ContactService;
                var favourites = new BlockingCollection<ContactFavoriteEventArgs>();
                var defaults = new BlockingCollection<ContactDefaultNumberEventArgs>();
                restarted.FavoriteOptionUpdated += (s, e) => favourites.Add(e);
                restarted.DefaultNumbersOptionUpdated += (s, e) => defaults.Add(e);
                restarted.Start();
                // With null contacts and true, the stored options are reported through
                // FavoriteOptionUpdated and DefaultNumbersOptionUpdated. The test takes them from
                // blocking collections with a timeout.
                restarted.LoadFavoriteOptions(null, true);
                restarted.LoadDefaultNumberOptions(null, true);
                ContactFavoriteEventArgs favourite;
                ContactDefaultNumberEventArgs byDefault;
                Assert.True(favourites.TryTake(out favourite, 5000));
                Assert.True(defaults.TryTake(out byDefault, 5000));
                Assert.Equal("0701", favourite.Phone);
                Assert.Equal("0701", byDefault.Phone);
                // No second favourite event arrives within 200 ms, so the unmarked 1002 is not
                // reported back.
                Assert.False(favourites.TryTake(out favourite, 200));

                // The stored default is shown without storing it again; a click stores it.
                var number = new PhoneNumberViewModel("0701", PhoneType.Mobile);
                var changes = new ConcurrentQueue<bool>();
                number.DefaultNumberChanged += (s, e) => changes.Enqueue(e.SaveOnDisk);
                number.SetDefaultNumberCommand.Execute(false);
                number.SetDefaultNumberCommand.Execute(null);
                // ConcurrentQueue enumerates in enqueue order. Execute(false) must therefore give
                // SaveOnDisk false first, and Execute(null) must then give true.
                Assert.Equal(new[] { false, true }, changes);
            }
        }

        [Fact]
        public void HistoryPerLine_CallsComeLiveAndClearAllEmptiesOnlyThatLine()
        {
            using (var sm = new TestServiceManager())
            {
                var core = StartLines(sm);
                var added = new BlockingCollection<CallDetailRecord>();
                // The sender of an Add event is the new CallDetailRecord itself. Only Add events
                // are collected here.
                sm.HistoryService.OnCallHistoryEvent += (s, e) => { if (e.historyEventType == HistoryEventTypes.Add) added.Add((CallDetailRecord)s); };
                sm.HistoryService.Start();
                // One unanswered call per line: 1002 rings line1 and 2002 rings line2.
                MissedCall(core, "1001", "sip:1002@pbx.example");
                MissedCall(core, "2001", "sip:2002@pbx.example");
                CallDetailRecord first, second;
                Assert.True(added.TryTake(out first, 5000) && added.TryTake(out second, 5000));

                var line1 = sm.AccountService.FindAccount("line1");
                // Records are matched to a line by Account equality, and line1 holds exactly one
                // record.
                var ofLine1 = sm.HistoryService.AllCallsEvents.Where(c => line1.Equals(c.Account)).ToList();
                Assert.Equal("1002", ofLine1.Single().Username);
                // Clearing every state on line1 leaves line2's record from 2002 untouched.
                sm.HistoryService.ClearCallsItems(line1, CDRState.All);
                Assert.Equal("2002", sm.HistoryService.AllCallsEvents.Single().Username);
                // The Linphone service is stopped before the manager is disposed.
                sm.LinphoneService.Stop();
            }
        }

        [Fact]
        public void ClearSelected_DeletesJustTheChosenRecordWithADeleteEvent()
        {
            using (var sm = new TestServiceManager())
            {
                var core = StartLines(sm);
                // The count of two is reached only after both Add events arrive. Before that,
                // AllCallsEvents may not hold both records.
                var added = new CountdownEvent(2);
                sm.HistoryService.OnCallHistoryEvent += (s, e) => { if (e.historyEventType == HistoryEventTypes.Add) added.Signal(); };
                sm.HistoryService.Start();
                MissedCall(core, "1001", "sip:1002@pbx.example");
                MissedCall(core, "1001", "sip:1003@pbx.example");
                Assert.True(added.Wait(5000));

                var chosen = sm.HistoryService.AllCallsEvents.Single(c => c.Username == "1003");
                object deleted = null;
                // This handler is attached after the adds, so it sees only the delete. The sender
                // of a Delete event is the removed record.
                sm.HistoryService.OnCallHistoryEvent += (s, e) => { if (e.historyEventType == HistoryEventTypes.Delete) deleted = s; };
                // Only the record with this CallGuid is removed. The record from 1002 stays.
                sm.HistoryService.DeleteCallLog(chosen.CallGuid);
                Assert.Equal(chosen, deleted);
                Assert.Equal("1002", sm.HistoryService.AllCallsEvents.Single().Username);
                sm.LinphoneService.Stop();
            }
        }

        [Fact]
        public void MissedCallsBadgeReset_SeenTimeStoredWithTheLine()
        {
            using (var sm = new TestServiceManager())
            {
                var core = StartLines(sm);
                var added = new ManualResetEventSlim();
                sm.HistoryService.OnCallHistoryEvent += (s, e) => added.Set();
                sm.HistoryService.Start();
                MissedCall(core, "1001", "sip:1002@pbx.example");
                Assert.True(added.Wait(5000));
                var record = sm.HistoryService.AllCallsEvents.Single();
                // A freshly loaded line's LastMissedSeenDate is earlier than the call's EndTime,
                // so the call counts as not yet seen.
                Assert.True(record.EndTime > record.Account.LastMissedSeenDate);

                // As CallHistoryViewModel.ResetLastMissedCallTime does on opening Recents.
                record.Account.LastMissedSeenDate = DateTime.Now;
                // Both the local DateTime and the UTC epoch value are set. Save then writes the
                // line with them to Accounts.xml.
                record.Account.LastMissedSeen = Tools.ToEpoch(DateTime.UtcNow, DateTimeKind.Utc);
                sm.AccountService.Save();
                sm.LinphoneService.Stop();

                var restarted = new TestServiceManager(sm.Root);
                restarted.AccountService.Start();
                // AccountService is started before HistoryService. The reloaded record's Account
                // then carries the saved seen time, and the call is no longer newer than it.
                restarted.HistoryService.Start();
                var again = restarted.HistoryService.AllCallsEvents.Single();
                Assert.False(again.EndTime > again.Account.LastMissedSeenDate);
            }
        }

        /// <summary>
        /// Starts the Linphone service, then registers both lines. It returns the core that the
        /// tests ring in and hang up with.
        /// </summary>
        private static SipEngine.Core StartLines(TestServiceManager sm)
        {
            sm.LinphoneService.Start();
            return sm.RegisterLines(LinesFile);
        }

        private static void MissedCall(SipEngine.Core core, string lineUser, string from)
        {
            // Single throws unless exactly one proxy has this user. The call is hung up from the
            // far end without being answered.
            var call = core.RemoteRingIn(core.Proxies.Single(p => p.Identity.User == lineUser), from, false);
            core.RemoteHangUp(call);
        }
    }
}

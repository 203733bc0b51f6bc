using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// Chat jobs, through the chat service and the engine stand-in as the chat view models call
    /// them (the view models themselves need WPF).
    /// </summary>
    public class ChatTests
    {
        /// <summary>
        /// Two enabled accounts on one domain, line1 registering as 1001 and line2 as 2001, both
        /// UDP on 5060; `Receive` picks a line's proxy by these users.
        /// </summary>
        private const string LinesFile =
            "<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>1001</RegistrationUser><DefaultDomain>pbx.example</DefaultDomain>" +
            "<ProxyPort>5060</ProxyPort><DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled><Transport>UDP</Transport></Account>" +
            "<Account><AccountID>line2</AccountID><RegistrationUser>2001</RegistrationUser><DefaultDomain>pbx.example</DefaultDomain>" +
            "<ProxyPort>5060</ProxyPort><DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled><Transport>UDP</Transport></Account></Accounts>";

        [Fact]
        public void ConversationList_PerLine_NewestFirst_UnreadUntilRead()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                Receive(sm, core, "line1", "1002", "a");
                // The pause gives the second message a later timestamp, so 1003 is the newest and
                // comes first in line1's list.
                Thread.Sleep(20);
                Receive(sm, core, "line1", "1003", "b");
                // This message goes to line2 and must not show up among line1's conversations.
                Receive(sm, core, "line2", "1004", "c");

                var list = sm.ChatService.GetConversations(Line(sm, "line1")).ToList();
                Assert.Equal(new[] { "1003", "1002" }, list.Select(c => c.RemoteUser));
                // Each conversation holds one message that nobody has read, so each count is 1.
                Assert.All(list, c => Assert.Equal(1, c.UnreadMsgCount));
                Assert.Equal("1004", sm.ChatService.GetConversations(Line(sm, "line2")).Single().RemoteUser);

                ConversationEventArgs changed = null;
                sm.ChatService.ConversationUnReadStateChanged += (s, e) => changed = e;
                sm.ChatService.MarkChatAsRead(list[1]);
                // The event is checked straight after MarkChatAsRead with no wait, so it must be
                // raised before that call returns.
                Assert.Same(list[1], changed.Conversation);
                Assert.Equal(0, list[1].UnreadMsgCount);
            }
        }

        [Fact]
        public void OpenConversation_StoredMessagesUnderTheirDaySeparator()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                Receive(sm, core, "line1", "1002", "hi");
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                // One message received and one sent; both must survive the restart, in order.
                sm.ChatService.ComposeAndSendMessage(chat, "hello", "1002@pbx.example:5060", 5060);
                var restarted = Restart(sm);
                var opened = restarted.ChatService.FindOrCreateChat(Line(restarted, "line1"), "pbx.example", "1002");
                // The conversation is marked read and then activated, as opening it in the app
                // does.
                restarted.ChatService.MarkChatAsRead(opened);
                restarted.ChatService.ActivateChat(opened);

                var shown = opened.Messages.ToList();
                Assert.True(opened.IsSelected);
                Assert.Equal(0, opened.UnreadMsgCount);
                // The first item shown is a separator dated today, followed by the two messages in
                // the order they were stored.
                Assert.True(shown[0].IsSeparator);
                Assert.Equal(DateTime.Today, shown[0].Time);
                Assert.Equal(new[] { "hi", "hello" }, shown.Skip(1).Select(m => m.Text));
                // The separator's DailyMessages are the same messages it heads, ordered by time.
                Assert.Equal(shown.Skip(1), shown[0].DailyMessages.OrderBy(m => m.Time));
            }
        }

        [Fact]
        public void SendMessage_OnARegisteredLine_QueuedInOrderThenDelivered()
        {
            using (var sm = new TestServiceManager())
            {
                Start(sm);
                var line = Line(sm, "line1");
                var chat = sm.ChatService.FindOrCreateChat(line, "pbx.example", "1002");
                var processor = new MessageProcessor();
                // As the message list sends what the processor hands on.
                processor.MessageSent += (s, e) => sm.ChatService.ComposeAndSendMessage(e.Chat, e.Message,
                    e.Chat.Contact.Username + "@" + line.DefaultDomain + ":" + line.DefaultPort, line.DefaultPort);
                processor.Start();
                processor.EnqueueInput(new ChatMessageViewModel { Chat = chat, MessageText = "one", ContentType = MessageContentType.Text });
                processor.EnqueueInput(new ChatMessageViewModel { Chat = chat, MessageText = "two", ContentType = MessageContentType.Text });

                // Delivery ends asynchronously, so the test polls for up to 5 s until both
                // messages are Delivered.
                Assert.True(SpinWait.SpinUntil(() => chat.Messages.Count(m => m.State == ChatMessageState.Delivered) == 2, 5000));
                processor.Stop();
                Assert.Equal(new[] { "one", "two" }, chat.Messages.Where(m => !m.IsSeparator).Select(m => m.Text));
                // The summary line shows the last message, prefixed "You: " because this end sent
                // it.
                Assert.Equal("You: two", new ChatViewModel { Chat = chat }.ChatLastInfo);
            }
        }

        [Fact]
        public void ReceiveMessage_InTheOpenChat_ShownThereAndNotUnread()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                // The chat is activated before the message arrives, so the message counts as shown
                // and not as unread.
                sm.ChatService.ActivateChat(chat);
                var shown = new List<ChatMessage>();
                chat.ChatMessageAdded += (s, m) => shown.Add(m);

                Receive(sm, core, "line1", "1002", "hi");
                // The added message is already there when `Receive` returns, so ChatMessageAdded
                // fires by the time NewMessageReceived has been raised.
                Assert.Equal("hi", shown.Last().Text);
                Assert.True(chat.IsSelected);
                Assert.Equal(0, chat.UnreadMsgCount);
            }
        }

        [Fact]
        public void RemoteComposing_ShownThenClearedByTheNoticeOrTheMessage()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                var notices = new BlockingCollection<bool>();
                // The handler reads IsRemoteComposing at the moment the notice is raised, so each
                // queued value is the state that notice reported.
                sm.ChatService.RemoteIsComposing += (s, e) => notices.Add(e.Conversation.IsRemoteComposing);

                core.RemoteComposing(core.DefaultProxy, "sip:1002@pbx.example", true);
                Assert.True(EngineTest.Take(notices));
                Assert.Contains("1002", chat.RemoteComposingInfo);
                core.RemoteComposing(core.DefaultProxy, "sip:1002@pbx.example", false);
                Assert.False(EngineTest.Take(notices));

                core.RemoteComposing(core.DefaultProxy, "sip:1002@pbx.example", true);
                Assert.True(EngineTest.Take(notices));
                // Here a message ends the typing instead of a notice, so the property is checked
                // directly rather than through the notice queue.
                Receive(sm, core, "line1", "1002", "hi");
                Assert.False(chat.IsRemoteComposing);
            }
        }

        [Fact]
        public void OwnTyping_NoticeReachesTheFarEnd()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                // MessageComposingCtrl.OnTextInput -> ChatMessagesListViewModel.SendRemoteComposing.
                sm.ChatService.SendRemoteComposing(chat);
                // The notice reaches the engine after SendRemoteComposing returns, so the test
                // polls for up to 5 s, reading the list under a lock on it.
                Assert.True(SpinWait.SpinUntil(() => { lock (core.ComposingSentTo) return core.ComposingSentTo.Any(to => to.Contains("1002@pbx.example")); }, 5000));
            }
        }

        [Fact]
        public void LoadOlderMessages_NextRangeAddedAboveTheShownOnes()
        {
            using (var sm = new TestServiceManager())
            {
                Start(sm);
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                for (int i = 0; i < 25; i++)
                {
                    sm.ChatService.ComposeAndSendMessage(chat, "m" + i, "1002@pbx.example:5060", 5060);
                    // The 1 ms pause gives each message a distinct timestamp, so the stored order
                    // is stable.
                    Thread.Sleep(1);
                }
                var restarted = Restart(sm);
                var opened = restarted.ChatService.GetConversations(Line(restarted, "line1")).Single();
                // Of the 25 messages, the first one shown after the restart is m5, so the first
                // load brought back the newest 20 (m5 to m24).
                Assert.Equal("m5", opened.Messages.First(m => !m.IsSeparator).Text);
                var added = new List<ChatMessage>();
                opened.ChatMessageAdded += (s, m) => added.Add(m);

                restarted.ChatService.LoadMoreMessages(opened, restarted.ChatService.MessageHistoryRange, false);
                // The next range brings the remaining five, newest first, and each is added above
                // what is already shown.
                Assert.Equal(new[] { "m4", "m3", "m2", "m1", "m0" }, added.Select(m => m.Text));
                // The offset now covers all 25 messages, and m0 is the top message.
                Assert.Equal(25, opened.LastMsgOffset);
                Assert.Equal("m0", opened.Messages.First(m => !m.IsSeparator).Text);
            }
        }

        [Fact]
        public void DeleteConversation_GoneFromTheListAndTheStore()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                Receive(sm, core, "line1", "1002", "hi");
                var chat = sm.ChatService.GetConversations(Line(sm, "line1")).Single();
                ConversationEventArgs closed = null;
                sm.ChatService.ConversationClosed += (s, e) => closed = e;

                sm.ChatService.DeleteChat(chat);
                // ConversationClosed is raised for the deleted chat before DeleteChat returns.
                Assert.Same(chat, closed.Conversation);
                Assert.Empty(sm.ChatService.GetConversations(Line(sm, "line1")));
                var restarted = Restart(sm);
                // The chat is also gone from storage, since a manager started on the same Root
                // finds no conversation.
                Assert.Empty(restarted.ChatService.GetConversations(Line(restarted, "line1")));
            }
        }

        [Fact]
        public void StartChatFromContact_ConversationMadeOnceForTheNumber()
        {
            using (var sm = new TestServiceManager())
            {
                Start(sm);
                var started = new List<Chat>();
                sm.ChatService.ConversationStarted += (s, e) => started.Add(e.Conversation);

                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002@pbx.example");
                // The address with a domain and the bare number resolve to the same conversation.
                Assert.Same(chat, sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002"));
                // ConversationStarted fired once, for the first call only.
                Assert.Equal(new[] { chat }, started);
                // The stored username is just the number, without the domain.
                Assert.Equal("1002", chat.Contact.Username);
            }
        }

        [Fact]
        public void EmptyMessage_NotSent()
        {
            using (var sm = new TestServiceManager())
            {
                var core = Start(sm);
                var chat = sm.ChatService.FindOrCreateChat(Line(sm, "line1"), "pbx.example", "1002");
                sm.ChatService.ComposeAndSendMessage(chat, "", "1002@pbx.example:5060", 5060);
                // An empty text is neither added to the chat nor passed to the engine.
                Assert.Empty(chat.Messages);
                Assert.Empty(core.SentMessages);
            }
        }

        // Both stored lines registered with the engine stand-in; the chat service started.
        private static SipEngine.Core Start(TestServiceManager sm)
        {
            sm.LinphoneService.Start();
            // RegisterLines returns the engine core, which the tests use to act as the far end.
            var core = sm.RegisterLines(LinesFile);
            sm.ChatService.Start();
            return core;
        }

        // The app started again on the same storage.
        private static TestServiceManager Restart(TestServiceManager sm)
        {
            sm.LinphoneService.Stop();
            // The old manager's engine is stopped and the new one is started without it, so only
            // stored accounts and chats are loaded.
            var restarted = new TestServiceManager(sm.Root);
            restarted.AccountService.Start();
            restarted.ChatService.Start();
            return restarted;
        }

        private static Account Line(TestServiceManager sm, string id)
        {
            return sm.AccountService.FindAccount(id);
        }

        // The far end sends a text on a line; returns once the chat service has taken it.
        private static void Receive(TestServiceManager sm, SipEngine.Core core, string line, string from, string text)
        {
            var received = new ManualResetEventSlim();
            EventHandler<ChatMessage> handler = (s, m) => received.Set();
            // The handler is attached before the far end sends, so a message handled right away
            // still sets the event.
            sm.ChatService.NewMessageReceived += handler;
            // The proxy is the one registered with the user of the named line: 1001 for line1,
            // 2001 for any other name.
            var proxy = core.Proxies.Single(p => p.Identity.User == (line == "line1" ? "1001" : "2001"));
            core.RemoteSendMessage(proxy, "sip:" + from + "@pbx.example", "text/plain", text);
            Assert.True(received.Wait(5000));
            // The handler is removed so that later `Receive` calls are not signalled by this
            // event.
            sm.ChatService.NewMessageReceived -= handler;
        }
    }
}

/*
 * Drives LinphoneService over SipEngine.Core, which can also act as the far end through
 * RemoteAnswer, RemoteUpdate and RemoteNotify. The tests cover registration, call state sequences,
 * hold, transfer, conference, DTMF, recording, video offers, dialog and MWI subscriptions, and the
 * ring tone. Register and AnsweredCall wrap the event waiting. WaitFor and Take block for up to 5
 * seconds on the queue of call states that EngineTest fills. Tests that place calls run
 * RegisterLine first; the registration tests call Register themselves.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ModelCall = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.tests
{
    /// <summary>The engine jobs, through LinphoneService over the engine stand-in.</summary>
    public class EngineTests : EngineTest
    {
        /// <summary>
        /// Builds a primary UDP line "acc1" on pbx.example:5060 with a 600 second expiry. An empty
        /// user gives the incomplete line used by IncompleteLineFailsWithItsReason.
        /// </summary>
        private static LinphoneConfiguration Config(string user)
        {
            return new LinphoneConfiguration { AccountId = "acc1", Username = user, ProxyHost = "pbx.example", ProxyPort = 5060, Transport = "UDP", Expires = 600, IsPrimary = true };
        }

        /// <summary>
        /// Collects every registration event until the first one in the wanted state, which is kept
        /// as the last entry. Take fails the test if any event takes longer than 5 seconds.
        /// </summary>
        private List<Tuple<ProxyConfig, RegistrationState, Reason, string>> Register(LinphoneConfiguration cfg, RegistrationState until)
        {
            var events = new BlockingCollection<Tuple<ProxyConfig, RegistrationState, Reason, string>>();
            LinphoneService.RegistrationStateChangedDelegate handler = (p, s, r, id) => events.Add(Tuple.Create(p, s, r, id));
            // The handler is attached before Register, so events raised while Register runs are
            // still queued.
            _svc.RegistrationStateChangedEvent += handler;
            _svc.Register(cfg);
            var seen = new List<Tuple<ProxyConfig, RegistrationState, Reason, string>>();
            do
                seen.Add(Take(events));
            while (seen.Last().Item2 != until);
            // Detached so that later registration events in the same test do not pile up in a
            // queue nobody reads.
            _svc.RegistrationStateChangedEvent -= handler;
            return seen;
        }

        /// <summary>
        /// Dials the user on pbx.example with no line given and waits for ringing. The engine then
        /// answers as the far end, and the call is returned once its streams run. WaitFor skips the
        /// earlier states such as OutgoingInit.
        /// </summary>
        private ModelCall AnsweredCall(string user)
        {
            _svc.MakeCall(null, "sip:" + user + "@pbx.example:5060", false, false, false, false);
            var call = WaitFor(CallState.OutgoingRinging);
            Engine.RemoteAnswer(call.NativeCall.Native);
            return WaitFor(CallState.StreamsRunning);
        }

        [Fact]
        public void LineRegistersAndUnregisters()
        {
            var cfg = Config("100");
            LinphoneConfiguration started = null;
            _svc.RegistrationStartSucceeded += (s, e) => started = e;

            var seen = Register(cfg, RegistrationState.Ok);
            // RegistrationStartSucceeded is expected to hand back the very configuration object
            // passed to Register.
            Assert.Same(cfg, started);
            // Exactly two events are expected, Progress then Ok, with nothing in between.
            Assert.Equal("Progress,Ok", string.Join(",", seen.Select(e => e.Item2 == RegistrationState.Ok ? "Ok" : e.Item2.ToString())));
            Assert.Equal("100", seen.Last().Item1.IdentityAddress.Username);
            // Item4 carries the AccountId, so listeners can tell which line changed.
            Assert.Equal("acc1", seen.Last().Item4);

            var cleared = new BlockingCollection<ProxyConfig>();
            _svc.RegistrationStateChangedEvent += (p, s, r, id) => { if (s == RegistrationState.Cleared) cleared.Add(p); };
            _svc.Unregister(cfg);
            // Unregister is expected to report Cleared on the same ProxyConfig object the
            // registration reported first.
            Assert.Same(seen[0].Item1, Take(cleared));
        }

        [Fact]
        public void IncompleteLineFailsWithItsReason()
        {
            // With an empty user, registration is expected to end Failed with Reason.Unauthorized
            // as the third tuple item.
            var last = Register(Config(""), RegistrationState.Failed).Last();
            Assert.Equal(Reason.Unauthorized, last.Item3);
        }

        [Fact]
        public void OutgoingCallConnectsIsHeldResumedAndEnded()
        {
            RegisterLine();
            var seen = new List<CallState>();
            _svc.MakeCall(null, "sip:200@pbx.example:5060", false, false, false, false);
            // Passing seen makes WaitFor record every state, including those skipped on the way,
            // so the final assertion can check the whole sequence.
            var call = WaitFor(CallState.OutgoingRinging, seen);
            Assert.Equal("200", call.Remote.Username);

            Engine.RemoteAnswer(call.NativeCall.Native);
            WaitFor(CallState.StreamsRunning, seen);
            _svc.PauseCall(call.NativeCall);
            WaitFor(CallState.Paused, seen);
            _svc.ResumeCall(call.NativeCall);
            WaitFor(CallState.StreamsRunning, seen);
            _svc.TerminateCall(call.NativeCall, "Call Ended");
            // End is expected on the same Call object, and the text given to TerminateCall becomes
            // its LinphoneMessage.
            Assert.Same(call, WaitFor(CallState.End, seen));

            Assert.Equal("OutgoingInit,OutgoingProgress,OutgoingRinging,Connected,StreamsRunning,Pausing,Paused,Resuming,StreamsRunning,End", string.Join(",", seen));
            Assert.Equal("Call Ended", call.LinphoneMessage);
        }

        [Fact]
        public void BlindTransferAndConferenceOfTwoCalls()
        {
            RegisterLine();
            var call = AnsweredCall("200");
            // TransferCall names no call; it is expected to act on the answered call, end it, and
            // leave the target in the native call's ReferTo.
            _svc.TransferCall("sip:300@pbx.example:5060");
            Assert.Same(call, WaitFor(CallState.End));
            Assert.Equal("sip:300@pbx.example:5060", call.NativeCall.Native.ReferTo);

            var a = AnsweredCall("201");
            // The first call is paused before the second is placed. StartConference then brings
            // both back to StreamsRunning, hence the two waits after it.
            _svc.PauseCall(a.NativeCall);
            WaitFor(CallState.Paused);
            var b = AnsweredCall("202");
            var started = new BlockingCollection<Conference>();
            var ended = new BlockingCollection<Conference>();
            // Handlers are attached before StartConference, so the started event cannot be missed.
            _svc.OnConferenceStarted += (s, c) => started.Add(c);
            _svc.OnConferenceEnded += (s, c) => ended.Add(c);
            _svc.StartConference();
            var conf = Take(started);
            WaitFor(CallState.StreamsRunning);
            WaitFor(CallState.StreamsRunning);
            Assert.Same(conf, a.NativeCall.Conference);
            Assert.Same(conf, b.NativeCall.Conference);

            // TerminateConference is expected to end both member calls and raise OnConferenceEnded
            // with the same conference object.
            _svc.TerminateConference();
            WaitFor(CallState.End);
            WaitFor(CallState.End);
            Assert.Same(conf, Take(ended));
        }

        [Fact]
        public void DtmfReachesTheFarEnd()
        {
            RegisterLine();
            var call = AnsweredCall("200");
            _svc.SendDtmf(call, '5');
            _svc.SendDtmf(call, '#');
            // Delivery is polled for up to 5 seconds, and the digits must arrive in the order
            // sent, as "5#".
            Assert.True(SpinWait.SpinUntil(() => call.NativeCall.Native.DtmfsReceivedByRemote == "5#", 5000));
        }

        [Fact]
        public void RecordingFileIsWrittenOrReportedNotSaved()
        {
            RegisterLine();
            var call = AnsweredCall("200");
            string file = Path.Combine(_sm.CallRecordingsPath, "call.wav");
            _svc.StartRecording(call.NativeCall, file);
            _svc.StopRecording(call.NativeCall);
            // A finished recording is expected to start with the four characters RIFF, the WAV
            // header.
            Assert.Equal("RIFF", new string(File.ReadAllText(file).Take(4).ToArray()));

            object sender = null;
            LinphoneErrorCode? code = null;
            _svc.ErrorEvent += (s, m, c) => { sender = s; code = c; };
            // The folder "missing" is never created, so this recording cannot be written. After
            // StopRecording, ErrorEvent is expected with RecordingNotSaved and the native call as
            // sender.
            _svc.StartRecording(call.NativeCall, Path.Combine(_sm.Root, "missing", "call.wav"));
            _svc.StopRecording(call.NativeCall);
            Assert.Equal(LinphoneErrorCode.RecordingNotSaved, code);
            Assert.Same(call.NativeCall, sender);
        }

        [Fact]
        public void RemoteVideoOfferTakenOnlyWhenTheLineAcceptsVideo()
        {
            RegisterLine();
            var call = AnsweredCall("200");
            // Every remote update is answered with HandleRemoteCallUpdate, which is expected to
            // take or refuse the video from the line's VideoAutomaticallyAccept.
            _svc.CallStateChangedEvent += c => { if (c.CallState == CallState.OutgoingUpdatedByRemote) _svc.HandleRemoteCallUpdate(c.NativeCall); };
            Engine.RemoteUpdate(call.NativeCall.Native, true);
            WaitFor(CallState.StreamsRunning);
            Assert.False(call.IsVideoCall);

            Line.VideoAutomaticallyAccept = true;
            // UpdateMediaSettings pushes the changed accept flag to the engine; only the offer
            // made after it is expected to turn the call into video.
            _svc.UpdateMediaSettings(Line);
            Engine.RemoteUpdate(call.NativeCall.Native, true);
            WaitFor(CallState.StreamsRunning);
            Assert.True(call.IsVideoCall);
        }

        [Fact]
        public void DialogNotifyAndMwiArriveOffTheCallingThread()
        {
            RegisterLine();
            var created = new BlockingCollection<EventNotificationArgs>();
            var dialogs = new BlockingCollection<Tuple<DialogEventArgs, Thread>>();
            var mwis = new BlockingCollection<Tuple<MWIEventArgs, Thread>>();
            _svc.SubscriptionCreatedEvent += e => created.Add(e);
            _svc.DialogReceivedEvent += e => dialogs.Add(Tuple.Create(e, Thread.CurrentThread));
            _svc.OnMWIReceivedEvent += e => mwis.Add(Tuple.Create(e, Thread.CurrentThread));

            // Subscribes to the dialog event of extension 101 on the registered line;
            // SubscriptionCreatedEvent hands back the subscription.
            _svc.SubscribeForService("101", "dialog", Line);
            var sub = Take(created);
            Assert.Equal("101", sub.EventOrigin.Resource.Username);
            // The engine plays the far end and sends a full dialog-info body with one confirmed
            // dialog in which 101 is the recipient.
            Engine.RemoteNotify(sub.EventOrigin.Native, "application/dialog-info+xml",
                "<dialog-info xmlns='urn:ietf:params:xml:ns:dialog-info' version='1' state='full' entity='sip:101@pbx.example'>" +
                "<dialog id='d1' call-id='abc@pbx' direction='recipient'><state>confirmed</state></dialog></dialog-info>");
            var dialog = Take(dialogs);
            // The dialog event is expected on a thread other than the test's own.
            Assert.NotSame(Thread.CurrentThread, dialog.Item2);
            Assert.Same(sub.EventOrigin, dialog.Item1.EventOrigin);
            Assert.Equal("101", dialog.Item1.Resource);
            Assert.Equal(DialogState.Confirmed, dialog.Item1.State);
            Assert.Equal(DialogStateDirection.Recipient, dialog.Item1.Direction);
            Assert.Equal("abc@pbx", dialog.Item1.CallId);

            // An unsolicited message-summary NOTIFY on the default proxy. In "3/5 (0/1)" the first
            // number, 3, counts new voice messages and becomes UnreadMessages.
            Engine.RemoteNotify(Engine.DefaultProxy, "message-summary", "application/simple-message-summary",
                "Messages-Waiting: yes\r\nMessage-Account: sip:*0@pbx.example\r\nVoice-Message: 3/5 (0/1)\r\n");
            var mwi = Take(mwis);
            Assert.NotSame(Thread.CurrentThread, mwi.Item2);
            Assert.Equal(3, mwi.Item1.UnreadMessages);
            // The event origin's From is expected to be the registered line, 100 at pbx.example.
            Assert.Equal("100", mwi.Item1.EventOrigin.From.Username);
            Assert.Equal("pbx.example", mwi.Item1.EventOrigin.From.Domain);
        }

        [Fact]
        public void RingToneLoopsOnTheRingerDeviceUntilStopped()
        {
            // No line is registered here; the sound service is started before it plays.
            _sm.SoundService.Start();
            _sm.SoundService.PlayRingTone();
            // Exactly one player is expected, looping on the ringer device; StopRingTone must
            // remove it.
            var tone = Engine.Players.Single();
            Assert.Equal(Engine.RingerDevice, tone.DeviceId);
            Assert.True(tone.Loop);
            _sm.SoundService.StopRingTone();
            Assert.Empty(Engine.Players);
        }
    }
}

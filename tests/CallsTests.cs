using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using ModelCall = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// The call jobs through the call and dial pad view models, wired to LinphoneService over the
    /// engine stand-in the way CallsViewModel and MainControllerViewModel wire them.
    /// </summary>
    public class CallsTests : EngineTest
    {
        public CallsTests()
        {
            // xUnit builds a new instance of the class for every test, so each test starts with
            // its own freshly registered line.
            RegisterLine();
        }

        // A view model for the call, with the handlers CallsViewModel gives it.
        private CallViewModel Model(ModelCall call)
        {
            var vm = new CallViewModel(_svc, call);
            // The flag that decides whether video is sent goes through from the event args as the
            // last argument; the account comes from the call that was captured when the view model
            // was made.
            vm.OnAcceptCall += (s, e) => _svc.AcceptCall(call.Account, e.ActiveCall, false, false, e.AcceptWithVideo);
            vm.OnDeclineCall += (s, e) => _svc.DeclineCall(e.ActiveCall);
            // The sender is cast back to the view model so that the native call it holds right now
            // is the one terminated.
            vm.OnCallTerminated += (s, e) => _svc.TerminateCall(((CallViewModel)s).ActiveCall.NativeCall, "Call Ended");
            return vm;
        }

        private CallViewModel Answered(string user)
        {
            _svc.MakeCall(Line, "sip:" + user + "@pbx.example:5060", false, false, false, false);
            // The far end can only answer after the call exists in the engine, so the test waits
            // for ringing first.
            var call = WaitFor(CallState.OutgoingRinging);
            Engine.RemoteAnswer(call.NativeCall.Native);
            // The view model is made only once media runs, so every test that uses `Answered`
            // starts from a fully connected call.
            return Model(WaitFor(CallState.StreamsRunning));
        }

        [Fact]
        public void DialNumber_AudioAndVideo_FromTheDialPad()
        {
            // Both constructor arguments are null because this test only uses the command and the
            // event it raises.
            var dialpad = new DialpadViewModel(null, null);
            var requests = new List<MakeCallEventArgs>();
            dialpad.MakeCallRequested += (s, e) => requests.Add(e);
            dialpad.RemotePartyNumber = "200";
            // The command's parameter is the video flag, so the two calls produce the requests
            // "200 False" and "200 True" that the assert checks.
            dialpad.MakeCallCommand.Execute(false);
            dialpad.MakeCallCommand.Execute(true);
            Assert.Equal(new[] { "200 False", "200 True" }, requests.Select(r => r.DialString + " " + r.IsVideoOn));

            // The video request as ServiceManager.MakeCall sends it.
            _svc.MakeCall(Line, "sip:200@pbx.example:5060", true, false, false, true);
            // The video flag is already set on the call at OutgoingInit, the first state the
            // service reports.
            Assert.True(WaitFor(CallState.OutgoingInit).IsVideoCall);
        }

        [Fact]
        public void IncomingCall_AcceptedWithVideo_AnotherDeclined()
        {
            Engine.RemoteRingIn(Engine.DefaultProxy, "sip:300@pbx.example", false);
            var first = Model(WaitFor(CallState.IncomingReceived));
            Engine.RemoteRingIn(Engine.DefaultProxy, "sip:301@pbx.example", false);
            var second = Model(WaitFor(CallState.IncomingReceived));
            // Passing false leaves the call unanswered but moves the view model to InProgress.
            first.OnIncomingCall(false);
            Assert.Equal(CallState.InProgress, first.CallState);

            first.AcceptCall(true);
            // WaitFor returns the accepted call itself, so the answer went to the first incoming
            // call and not to the second.
            Assert.Same(first.ActiveCall, WaitFor(CallState.StreamsRunning));
            Assert.True(first.ActiveCall.NativeCall.Native.CurrentParams.VideoEnabled);

            // Declined here, it closes like an ended call (CallsViewModel.OnCallStateClosed).
            second.DeclineCall();
            var declined = WaitFor(CallState.End);
            Assert.Same(second.ActiveCall, declined);
            // The wait flag is passed by reference; here it goes in as false, and the declined
            // call settles in End.
            bool wait = false;
            second.OnClosed(ref wait, declined.LinphoneMessage, declined.SipErrorCode);
            Assert.Equal(CallState.End, second.CallState);
        }

        [Fact]
        public void SecondCall_HoldsTheFirst_AndTransferSendsTheCallOnScreen()
        {
            var first = Answered("201");
            var second = Answered("202");
            // Answering the second call leaves the first one Paused in the engine.
            Assert.Equal(SipEngine.CallStatus.Paused, first.ActiveCall.NativeCall.Native.State);
            // No call is named, so the transfer acts on the call on screen: the second one ends
            // with the target in ReferTo, and the held call gets no REFER.
            _svc.TransferCall("sip:300@pbx.example:5060");
            Assert.Same(second.ActiveCall, WaitFor(CallState.End));
            Assert.Equal("sip:300@pbx.example:5060", second.ActiveCall.NativeCall.Native.ReferTo);
            Assert.Null(first.ActiveCall.NativeCall.Native.ReferTo);
        }

        [Fact]
        public void MuteMicrophone_And_MuteSpeaker_OfTheCall()
        {
            var vm = Answered("200");
            vm.MuteCall(true);
            // The microphone is muted through the view model and the speaker directly through the
            // service, and both end up on the native call.
            _svc.MuteSpeaker(vm.ActiveCall.NativeCall, true);
            Assert.True(vm.ActiveCall.NativeCall.Native.MicrophoneMuted);
            Assert.True(vm.ActiveCall.NativeCall.Native.SpeakerMuted);
            vm.MuteCall(false);
            Assert.False(vm.ActiveCall.NativeCall.Native.MicrophoneMuted);
        }

        [Fact]
        public void ConsultTransfer_ToTheOtherCall_EndsBoth()
        {
            var held = Answered("201");
            var consulted = Answered("202");
            // The held call is transferred, and the consulted call (the sender) supplies the
            // dialog that the far end should replace.
            consulted.OnAttendedTransfer += (s, e) => _svc.AttendedTransferCall(held.ActiveCall.NativeCall, ((CallViewModel)s).ActiveCall.NativeCall);
            consulted.AttendedTransferCommand.Execute(null);
            // Two End states are awaited because both calls close after the attended transfer.
            WaitFor(CallState.End);
            WaitFor(CallState.End);
            Assert.Equal("sip:202@pbx.example:5060?Replaces=" + consulted.ActiveCall.NativeCall.Native.CallId, held.ActiveCall.NativeCall.Native.ReferTo);
        }

        [Fact]
        public void EndCall_ClosesItAndWritesItsHistoryRecord()
        {
            // The history service is started before the call so that it sees the call's states and
            // writes a record when the call ends.
            _sm.HistoryService.Start();
            var vm = Answered("200");
            vm.EndCallCommand.Execute(null);
            Assert.Same(vm.ActiveCall, WaitFor(CallState.End));
            bool wait = false;
            vm.OnClosed(ref wait, vm.ActiveCall.LinphoneMessage, vm.ActiveCall.SipErrorCode);
            Assert.Equal(CallState.End, vm.CallState);
            // The record can appear after End has been reported, so the test polls for it for up
            // to 5 s before reading the single entry.
            Assert.True(SpinWait.SpinUntil(() => _sm.HistoryService.AllCallsEvents.Any(), 5000));
            var record = _sm.HistoryService.AllCallsEvents.Single();
            Assert.Equal("200", record.Username);
            Assert.Equal(CDRState.Answered, record.Status);
        }

        [Fact]
        public void CallQuality_ComesFromTheStatisticsOfTheCall()
        {
            // A BlockingCollection lets the test wait, with a timeout, for statistics events
            // raised off the test thread, and take them in order.
            var stats = new BlockingCollection<Tuple<object, CallStatsEventArgs>>();
            _svc.CallStatisticsChangedEvent += (s, e) => stats.Add(Tuple.Create(s, e));
            var vm = Answered("200");
            Tuple<object, CallStatsEventArgs> first;
            Assert.True(stats.TryTake(out first, 5000));
            // The sender of the statistics event is the call's native wrapper, not the view model.
            Assert.Same(vm.ActiveCall.NativeCall, first.Item1);
            Engine.RemoteQuality(vm.ActiveCall.NativeCall.Native, 3.5f);
            // 3.5 is in the Great band of CallsViewModel's conversion.
            Assert.Equal(3.5f, Take(stats).Item2.CallQuality);
        }

        [Fact]
        public void CallDuration_CountsFromTheAnswer()
        {
            // The parameterless view model needs no service, so this test covers only the timer.
            var vm = new CallViewModel();
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // The 1.1 s before OnConnected must not count: Duration reads 0 right after connecting
            // and 1 after the next 1.1 s, so it counts whole seconds from the answer.
            Thread.Sleep(1100);
            vm.OnConnected();
            Assert.Equal(0, vm.Duration);
            Thread.Sleep(1100);
            vm.UpdateCallTimer();
            Assert.Equal(1, vm.Duration);
            // The last property change raised by UpdateCallTimer is Duration, which is what the
            // view binds to.
            Assert.Equal("Duration", changed.Last());
        }

        [Fact]
        public void OutgoingCall_RefusedIsDeclined_FailedIsAnErrorQueuedForRemovalOnce()
        {
            _svc.MakeCall(Line, "sip:200@pbx.example:5060", false, false, false, false);
            var refused = Model(WaitFor(CallState.OutgoingRinging));
            // SIP 486 is reported as Declined with the text "Busy Here (486)", while the 480 below
            // becomes an Error reading "Call failed (480)".
            Engine.RemoteDecline(refused.ActiveCall.NativeCall.Native, 486);
            var call = WaitFor(CallState.Declined);
            bool wait = false;
            // The extra true argument is passed only for the refused call.
            refused.OnClosed(ref wait, call.LinphoneMessage, call.SipErrorCode, true);
            Assert.Equal(CallState.Declined, refused.CallState);
            Assert.Equal("Busy Here (486)", refused.ErrorMessage);

            _svc.MakeCall(Line, "sip:201@pbx.example:5060", false, false, false, false);
            var vm = Model(WaitFor(CallState.OutgoingRinging));
            Engine.RemoteDecline(vm.ActiveCall.NativeCall.Native, 480);
            call = WaitFor(CallState.Error);
            // Going in as true, the wait flag stays true on the first close of the failed call and
            // is false on the second close of the same call, so the removal is queued once.
            wait = true;
            vm.OnClosed(ref wait, call.LinphoneMessage, call.SipErrorCode);
            Assert.True(wait);
            Assert.Equal(CallState.Error, vm.CallState);
            Assert.Equal("Call failed (480)", vm.ErrorMessage);
            vm.OnClosed(ref wait, call.LinphoneMessage, call.SipErrorCode);
            Assert.False(wait);
        }
    }
}

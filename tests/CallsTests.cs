using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.ViewModel;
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
    /// <summary>
    /// The call jobs through the call and dial pad view models, wired to LinphoneService over the
    /// engine stand-in the way CallsViewModel and MainControllerViewModel wire them.
    /// </summary>
    public class CallsTests : IDisposable
    {
        private readonly TestServiceManager _sm = new TestServiceManager();
        private readonly LinphoneService _svc;
        private readonly BlockingCollection<Tuple<ModelCall, CallState>> _states = new BlockingCollection<Tuple<ModelCall, CallState>>();

        public CallsTests()
        {
            File.WriteAllText(_sm.BuildStoragePath("Accounts.xml"), "<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>100</RegistrationUser>" +
                "<DefaultDomain>pbx.example</DefaultDomain><DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled></Account></Accounts>");
            _sm.AccountService.Start();
            _svc = (LinphoneService)_sm.LinphoneService;
            _svc.CallStateChangedEvent += c => _states.Add(Tuple.Create(c, c.CallState));
            _svc.Start();
            _svc.Register(new LinphoneConfiguration { AccountId = "line1", Username = "100", ProxyHost = "pbx.example", ProxyPort = 5060, IsPrimary = true });
            Assert.True(SpinWait.SpinUntil(() => Engine.DefaultProxy?.State == SipEngine.RegistrationStatus.Ok, 5000));
        }

        public void Dispose()
        {
            _svc.Stop();
            _sm.Dispose();
        }

        private SipEngine.Core Engine => _svc.Core;

        private Account Line => _sm.AccountService.FindAccount("line1");

        private ModelCall WaitFor(CallState state)
        {
            Tuple<ModelCall, CallState> s;
            do
                Assert.True(_states.TryTake(out s, 5000), "no " + state);
            while (s.Item2 != state);
            return s.Item1;
        }

        // A view model for the call, with the handlers CallsViewModel gives it.
        private CallViewModel Model(ModelCall call)
        {
            var vm = new CallViewModel(_svc, call);
            vm.OnAcceptCall += (s, e) => _svc.AcceptCall(call.Account, e.ActiveCall, false, false, e.AcceptWithVideo);
            vm.OnDeclineCall += (s, e) => _svc.DeclineCall(e.ActiveCall);
            vm.OnCallTerminated += (s, e) => _svc.TerminateCall(((CallViewModel)s).ActiveCall.NativeCall, "Call Ended");
            return vm;
        }

        private CallViewModel Answered(string user)
        {
            _svc.MakeCall(Line, "sip:" + user + "@pbx.example:5060", false, false, false, false);
            var call = WaitFor(CallState.OutgoingRinging);
            Engine.RemoteAnswer(call.NativeCall.Native);
            return Model(WaitFor(CallState.StreamsRunning));
        }

        [Fact]
        public void DialNumber_AudioAndVideo_FromTheDialPad()
        {
            var dialpad = new DialpadViewModel(null, null);
            var requests = new List<MakeCallEventArgs>();
            dialpad.MakeCallRequested += (s, e) => requests.Add(e);
            dialpad.RemotePartyNumber = "(200) 12-34";
            dialpad.MakeCallCommand.Execute(false);
            dialpad.MakeCallCommand.Execute(true);
            Assert.Equal(new[] { false, true }, requests.Select(r => r.IsVideoOn));

            // The number as ServiceManager.MakeCall checks and sends it.
            Tools.ParseSipAddress(requests[1].DialString, out string user, out string host, out int port);
            _svc.MakeCall(Line, string.Format("sip:{0}@{1}:{2}", Tools.TrimUsername(user), Line.DefaultDomain, Line.DefaultPort), true, false, false, true);
            var vm = Model(WaitFor(CallState.OutgoingInit));
            vm.OnTrying();
            Assert.Equal("2001234", vm.ActiveCall.Remote.Username);
            Assert.Equal(CallState.OutgoingInit, vm.CallState);
            vm.Dispose();
        }

        [Fact]
        public void DialEmptyNumber_IsPassedOnAsARedialRequest()
        {
            var dialpad = new DialpadViewModel(null, null);
            MakeCallEventArgs request = null;
            dialpad.MakeCallRequested += (s, e) => request = e;
            dialpad.MakeCallCommand.Execute(false);
            Assert.Equal(string.Empty, request.DialString);
        }

        [Fact]
        public void IncomingCall_AcceptedWithVideo_AnotherDeclined()
        {
            new CallViewModel().AcceptCall(true);
            Engine.RemoteRingIn(Engine.DefaultProxy, "sip:300@pbx.example", false);
            var first = Model(WaitFor(CallState.IncomingReceived));
            Engine.RemoteRingIn(Engine.DefaultProxy, "sip:301@pbx.example", false);
            var second = Model(WaitFor(CallState.IncomingReceived));
            first.OnIncomingCall(false);
            Assert.Equal(CallState.InProgress, first.CallState);

            first.AcceptCall(true);
            Assert.Same(first.ActiveCall, WaitFor(CallState.StreamsRunning));
            Assert.True(first.ActiveCall.NativeCall.Native.CurrentParams.VideoEnabled);
            second.DeclineCall();
            var declined = WaitFor(CallState.Declined);
            bool wait = false;
            second.OnClosed(ref wait, declined.LinphoneMessage, declined.SipErrorCode, true);
            Assert.Equal(CallState.Declined, second.CallState);
            Assert.Equal("Call declined (603)", second.ErrorMessage);
        }

        [Fact]
        public void MuteMicrophone_And_MuteSpeaker_OfTheCall()
        {
            var vm = Answered("200");
            vm.MuteCall(true);
            _svc.MuteSpeaker(vm.ActiveCall.NativeCall, true);
            Assert.True(vm.ActiveCall.NativeCall.Native.MicrophoneMuted);
            Assert.True(vm.ActiveCall.NativeCall.Native.SpeakerMuted);
            vm.MuteCall(false);
            Assert.False(vm.ActiveCall.NativeCall.Native.MicrophoneMuted);
        }

        [Fact]
        public void InCallKeypad_SendsTheKeysOfItsButtons()
        {
            var vm = Answered("200");
            // As ActiveCallScreenCtrl.OnKeypadClick makes them and MainWindow sends them.
            foreach (var e in new[] { new KeyPadEventArgs((DialpadKey)'3'), new KeyPadEventArgs(DialpadKey.DialpadKey_KeyPound) })
                _svc.SendDtmf(vm.ActiveCall, (char)e.Key);
            Assert.True(SpinWait.SpinUntil(() => vm.ActiveCall.NativeCall.Native.DtmfsReceivedByRemote == "3#", 5000));
        }

        [Fact]
        public void ConsultTransfer_ToTheOtherCall_EndsBoth()
        {
            var held = Answered("201");
            var consulted = Answered("202");
            consulted.OnAttendedTransfer += (s, e) => _svc.AttendedTransferCall(held.ActiveCall.NativeCall, ((CallViewModel)s).ActiveCall.NativeCall);
            consulted.AttendedTransferCommand.Execute(null);
            WaitFor(CallState.End);
            WaitFor(CallState.End);
            Assert.Equal("sip:202@pbx.example:5060?Replaces=" + consulted.ActiveCall.NativeCall.Native.CallId, held.ActiveCall.NativeCall.Native.ReferTo);
        }

        [Fact]
        public void EndCall_ClosesItAndWritesItsHistoryRecord()
        {
            _sm.HistoryService.Start();
            var vm = Answered("200");
            vm.EndCallCommand.Execute(null);
            Assert.Same(vm.ActiveCall, WaitFor(CallState.End));
            bool wait = false;
            vm.OnClosed(ref wait, vm.ActiveCall.LinphoneMessage, vm.ActiveCall.SipErrorCode);
            Assert.Equal(CallState.End, vm.CallState);
            Assert.True(SpinWait.SpinUntil(() => _sm.HistoryService.AllCallsEvents.Any(), 5000));
            var record = _sm.HistoryService.AllCallsEvents.Single();
            Assert.Equal("200", record.Username);
            Assert.Equal(CDRState.Answered, record.Status);
        }

        [Fact]
        public void CallQuality_ComesFromTheStatisticsOfTheCall()
        {
            var stats = new BlockingCollection<Tuple<object, CallStatsEventArgs>>();
            _svc.CallStatisticsChangedEvent += (s, e) => stats.Add(Tuple.Create(s, e));
            var vm = Answered("200");
            Tuple<object, CallStatsEventArgs> first;
            Assert.True(stats.TryTake(out first, 5000));
            Assert.Same(vm.ActiveCall.NativeCall, first.Item1);
            Assert.InRange(first.Item2.CallQuality, 0f, 5f);
        }

        [Fact]
        public void CallDuration_CountsFromTheAnswer()
        {
            var vm = new CallViewModel();
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Thread.Sleep(1100);
            vm.OnConnected();
            Assert.Equal(0, vm.Duration);
            Thread.Sleep(1100);
            vm.UpdateCallTimer();
            Assert.Equal(1, vm.Duration);
            Assert.Equal("Duration", changed.Last());
        }

        [Fact]
        public void FailedCall_ShowsItsReason_AndIsQueuedForRemovalOnce()
        {
            _svc.MakeCall(Line, "sip:200@pbx.example:5060", false, false, false, false);
            var vm = Model(WaitFor(CallState.OutgoingRinging));
            Engine.RemoteDecline(vm.ActiveCall.NativeCall.Native, 486);
            var call = WaitFor(CallState.Error);
            bool wait = true;
            vm.OnClosed(ref wait, call.LinphoneMessage, call.SipErrorCode);
            Assert.True(wait);
            Assert.Equal(CallState.Error, vm.CallState);
            Assert.Equal("Busy Here (486)", vm.ErrorMessage);
            vm.OnClosed(ref wait, call.LinphoneMessage, call.SipErrorCode);
            Assert.False(wait);
        }
    }
}

using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.windows.Args;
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
    /// The video window's camera buttons and the programmable keys, down to LinphoneService over
    /// the engine stand-in (the windows themselves need WPF).
    /// </summary>
    public class VideoMpkTests : IDisposable
    {
        private readonly TestServiceManager _sm = new TestServiceManager();
        private readonly LinphoneService _svc;
        private readonly BlockingCollection<Tuple<ModelCall, CallState>> _states = new BlockingCollection<Tuple<ModelCall, CallState>>();

        public VideoMpkTests()
        {
            File.WriteAllText(_sm.BuildStoragePath("Accounts.xml"), "<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>100</RegistrationUser>" +
                "<DefaultDomain>pbx.example</DefaultDomain><DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled></Account></Accounts>");
            _sm.AccountService.Start();
            _svc = (LinphoneService)_sm.LinphoneService;
            _svc.CallStateChangedEvent += c => _states.Add(Tuple.Create(c, c.CallState));
            _svc.Start();
            _svc.Register(new LinphoneConfiguration { AccountId = "line1", Username = "100", ProxyHost = "pbx.example", ProxyPort = 5060, IsPrimary = true });
            Assert.True(SpinWait.SpinUntil(() => _svc.Core.DefaultProxy?.State == SipEngine.RegistrationStatus.Ok, 5000));
        }

        public void Dispose()
        {
            _svc.Stop();
            _sm.Dispose();
        }

        private Account Line => _sm.AccountService.FindAccount("line1");

        private static T Take<T>(BlockingCollection<T> queue)
        {
            T item;
            Assert.True(queue.TryTake(out item, 5000), "timed out");
            return item;
        }

        private ModelCall WaitFor(CallState state)
        {
            Tuple<ModelCall, CallState> s;
            do
                s = Take(_states);
            while (s.Item2 != state);
            return s.Item1;
        }

        [Fact]
        public void CameraButton_MutesTheCameraOfTheVideoCall_AndTheEngineReportsIt()
        {
            var muted = new BlockingCollection<CameraMuteEventArgs>();
            _svc.OnCameraMuteEvent += e => muted.Add(e);
            _svc.MakeCall(Line, "sip:200@pbx.example:5060", true, false, false, true);
            _svc.Core.RemoteAnswer(WaitFor(CallState.OutgoingRinging).NativeCall.Native);
            ModelCall call = WaitFor(CallState.StreamsRunning);

            // What the camera button does: the line's video mute, then ApplyMediaSettingsChanges.
            Line.VideoMute = true;
            _svc.UpdateMediaSettings(Line);
            var e1 = Take(muted);
            Assert.True(e1.IsMuted);
            Assert.Same(call.NativeCall, e1.LcCall);

            Line.VideoMute = false;
            _svc.UpdateMediaSettings(Line);
            Assert.False(Take(muted).IsMuted);
        }

        [Fact]
        public void SwitchCameraButton_MovesTheSelfViewToTheNextCamera()
        {
            var cameras = _svc.GetAvailableCameras().Select(d => d.DeviceId).ToList();
            Assert.True(cameras.Count > 1);
            _svc.SetCamera(cameras[cameras.Count - 1]);
            _svc.SwitchSelfVideo();
            Assert.Equal(cameras[0], _svc.GetSelectedCamera().DeviceId);
        }

        [Fact]
        public void MpkKeyClick_DialsTheKey_ButNotAnEmptySlot()
        {
            var mpk = new MPKViewModel { MPK_1 = new MultiProgrammableKey { Category = MpkType.BLF, Value = "201" } };
            var dialed = new List<string>();
            mpk.MakeCallRequested += (s, e) => dialed.Add(e.DialString + (e.IsVideoOn ? " video" : ""));

            Assert.False(mpk.MpkActionCommand.CanExecute(mpk.MPK_2));
            mpk.MpkActionCommand.Execute(mpk.MPK_1);
            // A speed key whose dialog has no call ("0") is a plain call too.
            mpk.MPK_2 = new MultiProgrammableKey { Category = MpkType.Speeddial, Value = "202", DlgState = DialogState.Confirmed, CallId = "0" };
            mpk.MpkActionCommand.Execute(mpk.MPK_2);
            Assert.Equal(new[] { "201", "202" }, dialed);
        }

        [Fact]
        public void SpeedKey_OfABusyExtension_PicksUpItsCallFromTheDialogNotify()
        {
            var key = new MultiProgrammableKey { Category = MpkType.Speeddial, Value = "201" };
            var created = new BlockingCollection<EventNotificationArgs>();
            var dialogs = new BlockingCollection<DialogEventArgs>();
            _svc.SubscriptionCreatedEvent += e => created.Add(e);
            _svc.DialogReceivedEvent += e => dialogs.Add(e);
            _svc.SubscribeForService("201", "dialog", Line);
            _svc.Core.RemoteNotify(Take(created).EventOrigin.Native, "application/dialog-info+xml",
                "<dialog-info xmlns='urn:ietf:params:xml:ns:dialog-info' version='1' state='full' entity='sip:201@pbx.example'>" +
                "<dialog id='d1' call-id='abc@pbx' direction='recipient'><state>confirmed</state></dialog></dialog-info>");
            // What ServiceManager.OnDialogReceived does with the NOTIFY for the key.
            var dialog = Take(dialogs);
            Assert.Equal(key.Value, dialog.Resource);
            key.DlgState = dialog.State;
            key.CallId = dialog.CallId;

            var mpk = new MPKViewModel { MPK_1 = key };
            mpk.MakeCallRequested += (s, e) => Assert.Fail("dialed instead of picked up");
            // ServiceManager.InterceptCall builds the target on the default line.
            mpk.InterceptCallRequested += (s, e) => _svc.InterceptCall("sip:" + e.DialString + "@pbx.example:5060", e.Recplaces);
            mpk.MpkActionCommand.Execute(mpk.MPK_1);

            ModelCall pickup = WaitFor(CallState.OutgoingInit);
            Assert.Equal("201", pickup.Remote.Username);
            Assert.Equal("abc@pbx", pickup.NativeCall.Native.CurrentParams.Replaces);
        }
    }
}

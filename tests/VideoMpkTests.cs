using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.ViewModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ModelCall = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// The video window's camera buttons and the programmable keys, down to LinphoneService over
    /// the engine stand-in (the windows themselves need WPF).
    /// </summary>
    public class VideoMpkTests : EngineTest
    {
        public VideoMpkTests()
        {
            RegisterLine();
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
        public void SpeedKey_OfABusyExtension_PicksUpItsCall()
        {
            // The dialog state and call id that ServiceManager.OnDialogReceived gives the key from
            // a confirmed dialog NOTIFY.
            var key = new MultiProgrammableKey { Category = MpkType.Speeddial, Value = "201", DlgState = DialogState.Confirmed, CallId = "abc@pbx" };
            var mpk = new MPKViewModel { MPK_1 = key };
            mpk.MakeCallRequested += (s, e) => Assert.Fail("dialed instead of picked up");
            // ServiceManager.InterceptCall builds the target on the default line.
            mpk.InterceptCallRequested += (s, e) => _svc.InterceptCall("sip:" + e.DialString + "@pbx.example:5060", e.Replaces);
            mpk.MpkActionCommand.Execute(mpk.MPK_1);

            ModelCall pickup = WaitFor(CallState.OutgoingInit);
            Assert.Equal("201", pickup.Remote.Username);
            Assert.Equal("abc@pbx", pickup.NativeCall.Native.CurrentParams.Replaces);
        }
    }
}

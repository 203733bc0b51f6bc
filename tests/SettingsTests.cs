/*
 * Checks what the settings view models show from a line, and that LinphoneService applies those
 * values to SipEngine.Core. WithLine writes a one-line Accounts.xml and starts the account,
 * configuration and engine services, in that order. It then runs the job and stops the engine even
 * if the job fails. Finally it reads the line back through a fresh TestServiceManager on the same
 * folder, so only values that reached storage appear in the returned Account.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// Settings page jobs: the view models that load without WPF, then the configuration, account
    /// and engine calls the panels make.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// One enabled line, line1, user 1001 at pbx.example; it gives no port or codecs.
        /// </summary>
        private const string LineFile =
            "<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>1001</RegistrationUser>" +
            "<DefaultDomain>pbx.example</DefaultDomain><IsEnabled>true</IsEnabled></Account></Accounts>";

        /// <summary>Runs the job on a started engine and the stored line, then reloads the line.</summary>
        private static Account WithLine(Action<TestServiceManager, Account, SipEngine.Core> job)
        {
            using (var sm = new TestServiceManager())
            {
                // Written before AccountService.Start, so the service loads this line.
                File.WriteAllText(sm.BuildStoragePath("Accounts.xml"), LineFile);
                sm.AccountService.Start();
                sm.ConfigurationService.Start();
                sm.LinphoneService.Start();
                try
                {
                    // The engine core is reached by casting to LinphoneService, the concrete type
                    // the manager creates.
                    job(sm, sm.AccountService.FindAccount("line1"), ((LinphoneService)sm.LinphoneService).Core);
                }
                finally
                {
                    sm.LinphoneService.Stop();
                }
                // This runs inside the using block, so it reads the folder before Dispose deletes
                // it.
                var restarted = new TestServiceManager(sm.Root).AccountService;
                restarted.Start();
                return restarted.FindAccount("line1");
            }
        }

        [Fact]
        public void OpenAndLeaveSettings_HeaderAndBackTooltipFollowTheSection()
        {
            var settings = new SettingsViewModel();
            // The main section is titled "Settings". A subsection gets its own title and a back
            // tooltip; Network leads back to Accounts rather than to Settings.
            Assert.Equal("Settings", settings.SettingsName);
            settings.ActiveSettings = SettingsType.Audio;
            Assert.Equal("Audio Settings", settings.SettingsName);
            Assert.Equal("Go to Settings", settings.GoBackTooltip);
            settings.ActiveSettings = SettingsType.Network;
            Assert.Equal("Go to Accounts", settings.GoBackTooltip);
            settings.ActiveSettings = SettingsType.Main;
            Assert.Equal("Settings", settings.SettingsName);
        }

        [Fact]
        public void MuteMicrophoneAndSpeaker_ShownFromTheLine_AppliedToTheEngineAndStored()
        {
            var stored = WithLine((sm, line, engine) =>
            {
                // The speaker mute is set before Initialize, so the view model shows it from the
                // line.
                line.MuteSpeaker = true;
                var audio = new AudioPreferencesViewModel();
                audio.Initialize(line);
                Assert.True(audio.MuteSpeaker);
                Assert.False(audio.MuteMicrophone);

                // The microphone mute is set after Initialize. UpdateMediaSettings applies both
                // mutes to the engine, and Save stores them for the reload.
                line.MuteMicrophone = true;
                sm.LinphoneService.UpdateMediaSettings(line);
                sm.AccountService.Save();
                Assert.False(engine.MicEnabled);
                Assert.False(engine.SpeakerEnabled);
            });
            Assert.True(stored.MuteMicrophone && stored.MuteSpeaker);
        }

        [Fact]
        public void CodecSwitchedOff_TurnsTheEngineCodecOffAndIsStored()
        {
            var stored = WithLine((sm, line, engine) =>
            {
                // Fills the line's audio codec list from the engine, so the view model can list
                // opus.
                sm.LinphoneService.FillCodecsList(line, CodecType.Audio);
                var audio = new AudioPreferencesViewModel();
                audio.Initialize(line);
                var opus = audio.AudioCodecs.Single(c => c.CodecName == "opus");
                // Switching the item off is expected to reach the line's AudioCodecsList, which is
                // what gets saved.
                opus.Status = false;

                // ServiceManager.ApplyCodecChanges saves the line when the engine had to change.
                Assert.False(sm.LinphoneService.UpdateCodecsAccessibility(line, CodecType.Audio));
                sm.AccountService.Save();
                Assert.False(engine.AudioPayloadTypes.Single(p => p.MimeType == "opus").Enabled);
            });
            Assert.False(stored.AudioCodecsList.Single(c => c.CodecName == "opus").Status);
        }

        [Fact]
        public void NetworkPage_ShowsProxyAndStun_StunAddressReachesTheEngine()
        {
            WithLine((sm, line, engine) =>
            {
                // The proxy flag is set before Initialize; STUN is still off at that point.
                line.UseOutboundProxy = true;
                var network = new NetworkPreferencesViewModel();
                network.Initialize(line);
                Assert.True(network.UseOutboundProxy);
                Assert.False(network.UseStunServer);

                line.EnableSTUN = true;
                line.STUNAddress = "stun.example:3478";
                // The STUN address, port included, is expected to reach the engine unchanged.
                sm.LinphoneService.UpdateNetworkingParameters(line);
                Assert.Equal("stun.example:3478", engine.StunServer);
            });
        }

        [Fact]
        public void LogLevel_FirstOfTheListIsTheMostDetailed_SetInTheEngine()
        {
            var troubleshooting = new TroubleshootingSettingsViewModel();
            // Debug, the most detailed level, is expected first in the list.
            Assert.Equal(LogLevel.Debug, troubleshooting.LogLevels[0].Level);

            WithLine((sm, line, engine) =>
            {
                // LogLevel.Error is expected to reach the engine under the name "Error".
                sm.LinphoneService.SetLogLevel(LogLevel.Error);
                Assert.Equal("Error", engine.LogLevel);
            });
        }

        [Fact]
        public void VideoSettings_PolicySelfViewFpsAndSize_AppliedToTheEngineAndStored()
        {
            var stored = WithLine((sm, line, engine) =>
            {
                line.VideoAutomaticallyStart = true;
                line.VideoAutomaticallyAccept = true;
                line.ShowSelfView = false;
                line.PreferredFPS = 15;
                // The third size's display name is expected to be "vga", both as stored and as the
                // engine's preferred size.
                line.PreferredVideoId = new VideoDevicesViewModel().VideoSizes[2].DisplayName;
                sm.LinphoneService.UpdateMediaSettings(line);
                sm.AccountService.Save();
                Assert.True(engine.VideoAutoInitiate && engine.VideoAutoAccept);
                Assert.False(engine.SelfViewEnabled);
                Assert.Equal(15f, engine.PreferredFramerate);
                Assert.Equal("vga", engine.PreferredVideoSize);
            });
            // Checked on the reloaded line, so these prove the values were saved.
            Assert.Equal(15f, stored.PreferredFPS);
            Assert.Equal("vga", stored.PreferredVideoId);
        }

        [Fact]
        public void RtcpFeedback_ChoiceStoredUnderTheKeyItIsAppliedFrom_ExplicitTurnsAvpfOn()
        {
            var options = new VideoPreferencesViewModel().RtcpFeedbackOptions;
            // Exactly three options, in this order, compared without case.
            Assert.Equal(new[] { "off", "implicit", "explicit" }, options.Select(o => o.DisplayName.ToLower()));
            var chosen = options.Single(o => o.AVPF == AVPFMode.ENABLED);

            WithLine((sm, line, engine) =>
            {
                // The choice is written under UI_STATE and is expected to be readable under
                // Main/RTCPMode, the key it is applied from. "Off" is the fallback.
                sm.ConfigurationService.Set(ConfSection.UI_STATE, ConfEntry.DEFAULT_RTCP_FEEDBACK_VALUE, chosen.DisplayName);
                Assert.Equal("Explicit", sm.ConfigurationService.Get(ConfSection.Main, ConfEntry.RTCPMode, "Off"));
                // The second argument is left null; ENABLED is expected to become the engine's
                // AvpfMode.Enabled.
                sm.LinphoneService.SetRTCPFeedback(chosen.AVPF, null);
                Assert.Equal(SipEngine.AvpfMode.Enabled, engine.Avpf);
            });
        }

        [Fact]
        public void AudioDeviceChosen_AppliedToTheEngine_StoredAndRestoredAtStart()
        {
            WithLine((sm, line, engine) =>
            {
                var microphone = sm.LinphoneService.GetAvailableMicrophones().Last();
                // AudioDevicesViewModel.SaveData: applied, then stored under the page's key.
                sm.LinphoneService.SetCaptureDevice(microphone.DeviceId);
                sm.ConfigurationService.Set(ConfSection.AUDIO, ConfEntry.SELECTED_MICROPHONE_DEVICE, microphone.DeviceId);
                // SaveConfig writes to storage, so a new configuration service on the same folder
                // can read the value back.
                sm.ConfigurationService.SaveConfig();
                Assert.Equal(microphone.DeviceId, engine.CaptureDevice);

                // At start ServiceManager applies the device stored under Main/CaptureDevice.
                var restarted = new TestServiceManager(sm.Root).ConfigurationService;
                restarted.Start();
                // The device stored under AUDIO is expected under Main/CaptureDevice too.
                // "DefaultDevice" is only the fallback.
                Assert.Equal(microphone.DeviceId, restarted.Get(ConfSection.Main, ConfEntry.CaptureDevice, "DefaultDevice"));
            });
        }
    }
}

/*
 * Provides a settings panel for choosing a camera and a preferred video size. It builds its own
 * view model, binds it as the data context, and reacts to the two combo boxes once Initialize has
 * attached their handlers. Picking a different camera passes the device to the Linphone service,
 * stores it in the default video configuration section and restarts the self preview on it.
 * Picking a different size writes the size's display name to the current account, saves it, and
 * applies media settings only when the view model reports default settings. Uninitialize detaches
 * both handlers and stops the preview.
 */
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings{
    /// <summary>
    /// Interaction logic for UnifiedSettingsVideoDevicesCtrl.xaml
    /// </summary>
    public partial class UnifiedSettingsVideoDevicesCtrl : BaseUnifiedSettingsPanel {
        public VideoDevicesViewModel VideoDevicesSettings { get; }
        /// <summary>
        /// The view model exists before the XAML loads and then becomes the data context for its
        /// bindings.
        /// </summary>
        public UnifiedSettingsVideoDevicesCtrl() : base() {
            VideoDevicesSettings = new VideoDevicesViewModel();
            InitializeComponent();
            this.DataContext = VideoDevicesSettings;
        }
        public override ISettingsViewModel GetViewModel() {
            return VideoDevicesSettings;
        }
        /// <summary>
        /// Selection changes before this call reach no handler, and the preview starts here at once
        /// if a camera is already selected.
        /// </summary>
        public override void Initialize() {
            base.Initialize();
            PreferredVideoSizeComboBox.SelectionChanged += OnPreferredVideoSize;
            SelectCameraComboBox.SelectionChanged += OnSelectCamera;
            InitializeCamera();
        }

        public override void Uninitialize() {
            PreferredVideoSizeComboBox.SelectionChanged -= OnPreferredVideoSize;
            SelectCameraComboBox.SelectionChanged -= OnSelectCamera;
            SelfPreviewCtrl.Uninitialize();
        }

        /// <summary>
        /// With no selected camera the preview is left as it is; otherwise it opens the selected
        /// device at 200 by 200.
        /// </summary>
        private void InitializeCamera() {
            if (VideoDevicesSettings.SelectedCamera != null) {
                SelfPreviewCtrl.VideoWidth = 200;
                SelfPreviewCtrl.VideoHeight = 200;
                SelfPreviewCtrl.Initialize(VideoDevicesSettings.SelectedCamera.DeviceId);
            }
        }

        private void UninitializeCamera() {
            SelfPreviewCtrl.Uninitialize();
        }

        private void OnSelectCamera(object sender, RoutedEventArgs e) {
            if (VideoDevicesSettings.SelectedCamera == null) { return; }
            Console.WriteLine("Camera Selected");
            // Reselecting the camera already held in the configuration does nothing, so the
            // service call, the save and the preview restart happen only on a real change.
            if (!VideoDevicesSettings.SelectedCamera.DeviceId.Equals(VideoDevicesSettings.CfgCameraDevice.DeviceId)) {
                //  Global settings don't require active account
                ServiceManager.Instance.LinphoneService.SetCamera(VideoDevicesSettings.SelectedCamera.DeviceId);
                //  Set global configurations
                VideoDevicesSettings.CfgCameraDevice = VideoDevicesSettings.SelectedCamera;
                ServiceManager.Instance.ConfigurationService.Set(ConfSection.DEFAULT_VIDEO, ConfEntry.PREF_VID_DEVICE, VideoDevicesSettings.SelectedCamera.DeviceId);
                ServiceManager.Instance.ConfigurationService.SaveConfig();
                //  Reinitialize CameraPreview
                UninitializeCamera();
                // The preview is stopped before it is started again so that it opens the newly
                // selected device id.
                InitializeCamera();
            }
        }

        private void OnPreferredVideoSize(object sender, RoutedEventArgs e) {
            Console.WriteLine("Max Video Resolution Clicked : " + VideoDevicesSettings.PreferredVideoSize.DisplayName);
            // Without a current account the choice is logged but not stored anywhere.
            if (VideoDevicesSettings.CurrentAccount == null) { return; }
            // The account keeps the size as its display name, so the comparison uses that name,
            // and an equal name skips the save entirely.
            if (VideoDevicesSettings.CurrentAccount.PreferredVideoId != VideoDevicesSettings.PreferredVideoSize.DisplayName) {
                //  Update AccountSettingsModel
                VideoDevicesSettings.CurrentAccount.PreferredVideoId = VideoDevicesSettings.PreferredVideoSize.DisplayName;
                ServiceManager.Instance.SaveAccountSettings(VideoDevicesSettings.CurrentAccount);
                //  Check if AccountSettings are default settings
                if (VideoDevicesSettings.IsDefault()) {
                    ServiceManager.Instance.ApplyMediaSettingsChanges(VideoDevicesSettings.CurrentAccount);
                }
            }
        }
    }
}

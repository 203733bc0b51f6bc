/*
 * Shows the camera preview. Initialize selects the camera and gives the Linphone service the video
 * control's window handle, then turns the self view on. Uninitialize clears the handle and turns
 * it off, so the two calls should be made in pairs.
 */
using System;
using System.Windows.Controls;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// Camera preview: the engine draws the chosen camera into the video surface.
    /// </summary>
    public partial class EmbeddedSelfView : UserControl
    {
        private readonly VideoViewModel _viewModel = new VideoViewModel();

        public EmbeddedSelfView()
        {
            InitializeComponent();
            // Only the video control is bound to the view model. VideoWidth and VideoHeight write
            // straight through to it.
            ctrlVideo.DataContext = _viewModel;
        }

        public double VideoWidth
        {
            get { return _viewModel.VideoWidth; }
            set { _viewModel.VideoWidth = value; }
        }

        public double VideoHeight
        {
            get { return _viewModel.VideoHeight; }
            set { _viewModel.VideoHeight = value; }
        }

        public void Initialize(string deviceId)
        {
            ILinphoneService linphoneService = ServiceManager.Instance.LinphoneService;
            linphoneService.SetCamera(deviceId);
            linphoneService.SetVideoPreviewWindowHandle(ctrlVideo.GetVideoControlPtr, false);
            linphoneService.EnableSelfView(true);
        }

        public void Uninitialize()
        {
            ILinphoneService linphoneService = ServiceManager.Instance.LinphoneService;
            // A zero handle detaches the preview from this control before self view is turned off.
            linphoneService.SetVideoPreviewWindowHandle(IntPtr.Zero, true);
            linphoneService.EnableSelfView(false);
        }
    }
}

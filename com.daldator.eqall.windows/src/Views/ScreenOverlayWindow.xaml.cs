using com.daldator.eqall.video;
using com.daldator.eqall.windows.Services;
using System.Windows;
using System.Windows.Media.Effects;

namespace com.daldator.eqall.windows.Views
{
    /// <summary>
    /// Interaction logic for ScreenOverlayWindow.xaml
    /// </summary>
    public partial class ScreenOverlayWindow : Window
    {
        /// <summary>
        /// A transparent, topmost window over the work area. Its unnamed NotificationArea shows
        /// the popups of NotificationManager, with the templates the selector looks up.
        /// </summary>
        public ScreenOverlayWindow()
        {
            InitializeComponent();
        }
    }
}

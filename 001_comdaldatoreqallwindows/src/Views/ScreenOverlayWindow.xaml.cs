using com.daldator.eqall.core.Utils;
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
        /// Holds no logic of its own; its XAML declares only the bare window element.
        /// </summary>
        public ScreenOverlayWindow()
        {
            InitializeComponent();
        }
    }
}

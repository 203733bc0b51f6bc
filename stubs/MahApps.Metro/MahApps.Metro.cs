// Stand-in for MahApps.Metro (not served here): only the controls and dialog members that eQall uses.
// The message dialog is answered through a WPF MessageBox.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window { }

    public class ToggleSwitch : CheckBox { }

    public class MetroProgressBar : ProgressBar { }

    public class ProgressRing : Control { }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MetroDialogColorScheme { Theme, Accented, Inverted }

    public enum MessageDialogStyle { Affirmative, AffirmativeAndNegative }

    public enum MessageDialogResult { Negative, Affirmative }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; }
        public string NegativeButtonText { get; set; }
        public MetroDialogColorScheme ColorScheme { get; set; }
        public double DialogTitleFontSize { get; set; }
        public double DialogMessageFontSize { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// This stub ignores the settings, including their button texts, and blocks until the user
        /// answers before returning a completed task; MahApps instead shows an in-window dialog
        /// that honours those settings.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            var buttons = style == MessageDialogStyle.AffirmativeAndNegative ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            var answer = window != null ? MessageBox.Show(window, message, title, buttons) : MessageBox.Show(message, title, buttons);
            return Task.FromResult(answer == MessageBoxResult.Yes || answer == MessageBoxResult.OK
                ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
        }
    }
}

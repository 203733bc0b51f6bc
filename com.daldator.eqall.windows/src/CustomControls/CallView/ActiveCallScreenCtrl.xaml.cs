/*
 * Code-behind for the in-call screen that turns dial-pad input into key presses and keypad events.
 * Keyboard events forwarded by the main window go to ReceiveKeyboardEvent, which maps a key to a
 * one-character string and passes it to PerformClick. PerformClick sets the matching pressed flag
 * on the shared CallsViewModel, raises a Click on the matching dial-pad button, and starts a
 * one-shot 100 ms timer that clears the flag. OnKeypadClick turns a clicked dial-pad button into a
 * DialpadKey and raises KeypadClicked. SetDataContext must supply the view model before any
 * keyboard input arrives.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using com.daldator.eqall.windows.Args;

namespace com.daldator.eqall.windows.CustomControls.CallView
{
    /// <summary>
    /// Interaction logic for ActiveCallScreenCtrl.xaml
    /// </summary>
    public partial class ActiveCallScreenCtrl : UserControl
    {
        /// <summary>
        /// Raised only from OnKeypadClick, once per handled button click, with the DialpadKey of
        /// that button.
        /// </summary>
        public event EventHandler<KeyPadEventArgs> KeypadClicked;

        /// <summary>
        /// Null until SetDataContext runs; ReceiveKeyboardEvent and PerformClick read it without a
        /// check, so SetDataContext must be called before keyboard events are forwarded here.
        /// </summary>
        private ViewModel.CallsViewModel _viewModel;
        private bool _mouseInControlArea = false;
        /// <summary>
        /// Constructor
        /// </summary>
        public ActiveCallScreenCtrl()
        {
            InitializeComponent();
            // At this point _viewModel has not been assigned, so the DataContext stays null until
            // SetDataContext supplies a model.
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Sets the data context (of type CallsViewModel).
        /// </summary>
        /// <param name="model">The model to be set.</param>
        public void SetDataContext(ViewModel.CallsViewModel model)
        {
            _viewModel = model;
            // Assigning the DataContext again rebinds the XAML bindings to the new model, so the
            // pressed flags set later are seen by the view.
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Toggle Info panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnToggleInfo(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Acts on keyboard events received from the main window to populate the input box in the participant view screen.
        /// </summary>
        /// <param name="sender">The object that generated the event.</param>
        /// <param name="e">i.e. Key event args containing details about the key that was pressed</param>
        internal void ReceiveKeyboardEvent(object sender, KeyEventArgs e)
        {
            // Only the numeric keypad digits, Multiply, Return and Shift+3 map to tones; every other
            // key falls through to default and does nothing.
            Console.WriteLine(e.Key);
            // While IsNumpadOn is false, every key is ignored: no flag is set, no button is
            // clicked and no timer starts.
            if (!_viewModel.IsNumpadOn)
                return;
            switch (e.Key)
            {
                case Key.NumPad0:
                    PerformClick("0");
                    break;
                case Key.NumPad1:
                    PerformClick("1");
                    break;
                case Key.NumPad2:
                    PerformClick("2");
                    break;
                case Key.NumPad3:
                    PerformClick("3");
                    break;
                case Key.NumPad4:
                    PerformClick("4");
                    break;
                case Key.NumPad5:
                    PerformClick("5");
                    break;
                case Key.NumPad6:
                    PerformClick("6");
                    break;
                case Key.NumPad7:
                    PerformClick("7");
                    break;
                case Key.NumPad8:
                    PerformClick("8");
                    break;
                case Key.NumPad9:
                    PerformClick("9");
                    break;
                case Key.Multiply:
                    PerformClick("*");
                    break;
                // Return and Shift+3 both send "#".
                case Key.Return:
                // The guard reads the live modifier state, so D3 without Shift matches neither
                // case and falls to default.
                case Key.D3 when (Keyboard.Modifiers & ModifierKeys.Shift) != 0:
                    PerformClick("#");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Performs corespoding button click depending on the value of the input character
        /// </summary>
        /// <param name="key"></param>
        private void PerformClick(string key)
        {
            // A null key skips the switch but still starts the timer; its tick then matches no
            // case, so no flag changes.
            if (key != null)
                switch (key)
                {
                    case "0":
                        // Set the pressed flag before raising Click, so it is already true while
                        // the click is handled; the timer clears it about 100 ms later.
                        _viewModel.Key0Pressed = true;
                        // RaiseEvent sends the button's Click routed event, so a handler attached
                        // to that button runs as it would for a mouse click.
                        buttonKey0.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "1":
                        _viewModel.Key1Pressed = true;
                        buttonKeyPad1.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "2":
                        _viewModel.Key2Pressed = true;
                        buttonKeyPad2.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "3":
                        _viewModel.Key3Pressed = true;
                        buttonKeyPad3.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "4":
                        _viewModel.Key4Pressed = true;
                        buttonKeyPad4.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "5":
                        _viewModel.Key5Pressed = true;
                        buttonKeyPad5.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "6":
                        _viewModel.Key6Pressed = true;
                        buttonKeyPad6.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "7":
                        _viewModel.Key7Pressed = true;
                        buttonKeyPad7.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "8":
                        _viewModel.Key8Pressed = true;
                        buttonKeyPad8.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "9":
                        _viewModel.Key9Pressed = true;
                        buttonKeyPad9.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "*":
                        _viewModel.KeyStarPressed = true;
                        buttonKeyStar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    case "#":
                        _viewModel.KeyPoundPressed = true;
                        buttonKeyPound.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                }

            // Each call makes its own timer carrying its key in Tag, so overlapping presses clear
            // their own flags: "5" at 0 ms and "7" at 50 ms clear Key5Pressed near 100 ms and
            // Key7Pressed near 150 ms. DispatcherTimer ticks on the dispatcher thread, so the
            // flags change on the UI thread.
            var t = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(100),
                Tag = key
            };
            t.Tick += (object o, EventArgs args) =>
            {
                // If the sender is not a DispatcherTimer, the empty tag matches no case and
                // nothing is cleared.
                var tag = string.Empty;
                var timer = o as DispatcherTimer;
                if (timer != null)
                {
                    tag = timer.Tag as string;
                    // Stopping on the first tick makes the timer one-shot; without this it would
                    // tick every 100 ms.
                    timer.Stop();
                }
                switch (tag)
                {
                    case "0":
                        _viewModel.Key0Pressed = false;
                        break;
                    case "1":
                        _viewModel.Key1Pressed = false;
                        break;
                    case "2":
                        _viewModel.Key2Pressed = false;
                        break;
                    case "3":
                        _viewModel.Key3Pressed = false;
                        break;
                    case "4":
                        _viewModel.Key4Pressed = false;
                        break;
                    case "5":
                        _viewModel.Key5Pressed = false;
                        break;
                    case "6":
                        _viewModel.Key6Pressed = false;
                        break;
                    case "7":
                        _viewModel.Key7Pressed = false;
                        break;
                    case "8":
                        _viewModel.Key8Pressed = false;
                        break;
                    case "9":
                        _viewModel.Key9Pressed = false;
                        break;
                    case "*":
                        _viewModel.KeyStarPressed = false;
                        break;
                    case "#":
                        _viewModel.KeyPoundPressed = false;
                        break;

                }
            };
            t.Start();
        }

        /// <summary>
        /// Used to detect the event for keypad inside the ActiveCallScreenControl
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnKeypadClick(object sender, RoutedEventArgs e)
        {
            // With no subscribers the click is dropped and no DialpadKey is built.
            if (KeypadClicked != null)
            {
                var btn = e.OriginalSource as Button;
                // Only clicks whose OriginalSource is the Button itself are translated; a click
                // reported from any other element is ignored.
                if (btn != null)
                {
                    // Star and pound are matched by reference to their buttons and get their own
                    // enum members; only the other buttons depend on Tag.
                    if (Equals(e.OriginalSource, buttonKeyStar)) //If KeyStar is pressed
                    {
                        KeypadClicked(this, new KeyPadEventArgs(Model.DialpadKey.DialpadKey_KeyStar)); //Set the event to keystar
                        return;
                    }
                    else if (Equals(e.OriginalSource, buttonKeyPound)) //If KeyPound is pressed
                    {
                        KeypadClicked(this, new KeyPadEventArgs(Model.DialpadKey.DialpadKey_KeyPound)); //Set the event to keypound
                        return;
                    }
                    char key;
                    // char.TryParse succeeds only for a one-character string, so a digit Tag such
                    // as "5" becomes '5' and is cast to the DialpadKey with that character code,
                    // 53.
                    if (char.TryParse(btn.Tag.ToString(), out key))
                    {
                        KeypadClicked(this, new KeyPadEventArgs((Model.DialpadKey)key));
                    }
                    else
                    {
                        // A Tag that is empty or longer than one character is sent as Key0.
                        KeypadClicked(this, new KeyPadEventArgs(Model.DialpadKey.DialpadKey_Key0));
                    }
                }
            }
        }
    }
}

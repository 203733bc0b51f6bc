/*
 * Runs a phone dial pad control. On-screen buttons and key presses forwarded to
 * ReceiveKeyboardEvent append a digit, star or pound to the view model's remote party number and
 * report the key through KeypadClicked. Text typed into AddressBox only sets the view model's
 * pressed flag for that key and raises KeypadClicked. All keyboard paths go through PerformClick,
 * which sets that flag for 100 ms and, for forwarded keys, raises the button's Click so
 * buttonKeyPad_Click does the appending. A 300 ms hold timer in the plus press handlers lets a
 * long press enter "+" and swallow the zero click that follows.
 */
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using WForms=System.Windows.Forms.Keys;
using System.Timers;
using System.Linq;

namespace com.daldator.eqall.windows.CustomControls
{
	public partial class DialPadScreen : UserControl
	{
		/// <summary>
		/// Set by SetDataContext and read by every handler without a null check, so SetDataContext
		/// must run before any input arrives.
		/// </summary>
		private DialpadViewModel _viewModel;
		/// <summary>
		/// True once a long press has added "+"; the next buttonKeyPad0 click clears it and adds no
		/// "0".
		/// </summary>
		private bool plusButtonHold;
		System.Windows.Forms.Timer timerHold;

		public event EventHandler<KeyPadEventArgs> KeypadClicked;
		public event EventHandler<MakeCallEventArgs> MakeCallRequested;
		public DialPadScreen()
		{
			InitializeComponent();
			// The press must be held this long before TimerHoldOnTick adds "+". A new WinForms
			// timer starts disabled, so it only runs between press and release.
			timerHold = new System.Windows.Forms.Timer { Interval = 300 };
			timerHold.Tick += TimerHoldOnTick;
		}

		public void SetDataContext(DialpadViewModel viewModel)
		{
			DataContext = viewModel;
			_viewModel = viewModel;
		}

		/// <summary>
		/// Finds the key by comparing OriginalSource with each button. A matched key is appended as
		/// the character whose code is the key's enum value, then KeypadClicked fires. Focus
		/// returns to the box with the caret at the end even when nothing matched.
		/// </summary>
		private void buttonKeyPad_Click(object sender, RoutedEventArgs e)
		{
			int size = _viewModel.RemotePartyNumber.Length;
			DialpadKey key = DialpadKey.DialpadKey_KeyNone;
			if (Equals(e.OriginalSource , buttonKeyPad0))
			{
				// The long press already put "+" in the number, so this one click is dropped and
				// the flag reset.
				if (plusButtonHold)
				{
					plusButtonHold = false;
					return;
				}
				key = DialpadKey.DialpadKey_Key0;
			}
			else if (Equals(e.OriginalSource, buttonKeyPad1))
				key = DialpadKey.DialpadKey_Key1;
			else if (Equals(e.OriginalSource, buttonKeyPad2))
				key = DialpadKey.DialpadKey_Key2;
			else if (Equals(e.OriginalSource, buttonKeyPad3))
				key = DialpadKey.DialpadKey_Key3;
			else if (Equals(e.OriginalSource, buttonKeyPad4))
				key = DialpadKey.DialpadKey_Key4;
			else if (Equals(e.OriginalSource, buttonKeyPad5))
				key = DialpadKey.DialpadKey_Key5;
			else if (Equals(e.OriginalSource, buttonKeyPad6))
				key = DialpadKey.DialpadKey_Key6;
			else if (Equals(e.OriginalSource, buttonKeyPad7))
				key = DialpadKey.DialpadKey_Key7;
			else if (Equals(e.OriginalSource, buttonKeyPad8))
				key = DialpadKey.DialpadKey_Key8;
			else if (Equals(e.OriginalSource, buttonKeyPad9))
				key = DialpadKey.DialpadKey_Key9;
			else if (Equals(e.OriginalSource, buttonKeyPadStar))
				key = DialpadKey.DialpadKey_KeyStar;
			else if (Equals(e.OriginalSource, buttonKeyPadSharp))
				key = DialpadKey.DialpadKey_KeyPound;

			if (key != DialpadKey.DialpadKey_KeyNone)
			{
				_viewModel.RemotePartyNumber += Convert.ToChar(key);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(key));
			}

			FocusInputNumber();
		}

		private void OnBackSpaceClicked(object sender, RoutedEventArgs e)
		{
			ProcessBackSpacePressed();
		}

		private void ProcessBackSpacePressed()
		{
			// With the caret at 0 there is nothing before it to delete: a focused box is left
			// unchanged, while an unfocused one loses its last character.
			int start = AddressBox.CaretIndex;
			int selectionStart = AddressBox.SelectionStart;
			int selectionLength = AddressBox.SelectionLength;
			if (string.IsNullOrEmpty(_viewModel.RemotePartyNumber))
				return;

			string number = _viewModel.RemotePartyNumber;
			// Deletes the selection if there is one, otherwise the character before the caret.
			// Example: "12345" with the caret at 3 and nothing selected gives start 2, "1245" and
			// caret 2. With "23" selected (start 1, length 2) it gives "145" and caret 1.
			if (start > 0)
			{
				if (selectionLength == 0)
				{
					start--;
				}
				else
				{
					start = selectionStart;
				}
				_viewModel.RemotePartyNumber = number.Remove(start, selectionLength == 0 ? 1 : selectionLength);
				if (start < 0) start = 0;
				AddressBox.CaretIndex = start;
			}
			else if (!AddressBox.IsFocused)
			{
				// only when not focused
				_viewModel.RemotePartyNumber = number.Remove(number.Length - 1, 1);
			}
		}

		/// <summary>
		/// Releasing before 300 ms disables the timer, so no "+" is added and the following click
		/// adds "0". Released at 200 ms the result is "0"; released at 400 ms it is "+" only.
		/// </summary>
		private void OnPlusPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (timerHold != null)
			{
				timerHold.Enabled = false;
			}
		}

		/// <summary>
		/// Stops itself first, so one press adds at most one "+".
		/// </summary>
		private void TimerHoldOnTick(object sender, EventArgs e)
		{
			timerHold.Stop();
			_viewModel.RemotePartyNumber += "+";
			plusButtonHold = true;
		}

		private void OnPlusPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A long press released off the button raised no Click to clear the flag.
			plusButtonHold = false;
			if (timerHold != null)
			{
				timerHold.Enabled = true;
			}
		}

		/// <summary>
		/// Enter starts the call on key up. Its key down was marked handled in
		/// OnDialpadPreviewKeydown, so the controls inside never act on it.
		/// </summary>
		private void OnDialpadPreviewKeyup(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return) return;
			_viewModel.MakeCallCommand.Execute(false);
			e.Handled = true;
		}

		/// <summary>
		/// Places the caret after the last character, where keys append, and gives the box keyboard
		/// focus.
		/// </summary>
		private void FocusInputNumber()
		{
			AddressBox.CaretIndex = _viewModel.RemotePartyNumber.Length;
			AddressBox.Focus();
		}

		private void OnDialpadPreviewKeydown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
			}
		}

		private void AddContact(object sender, RoutedEventArgs e)
		{
		}

		private void StartChat(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Replays the current default account at once, so the screen does not wait for a change.
		/// OnUnloaded removes the handler from the shared service. Because Loaded can fire again,
		/// this pairing keeps a single subscription.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			ServiceManager.Instance.DefaultAccountChanged += OnDefaultAccountChanged;
			OnDefaultAccountChanged(this, new DefaultAccountChangedEventArgs(App.DefaultAccount, null));
		}

		private void OnDefaultAccountChanged(object sender, DefaultAccountChangedEventArgs e)
		{
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			ServiceManager.Instance.DefaultAccountChanged -= OnDefaultAccountChanged;
		}

		private void AddressBox_OnTextInput(object sender, TextCompositionEventArgs e)
		{
			// Letters map to the phone keypad groups. Contains tests for a substring, so a
			// multi-character input such as "bc" also matches the "2abc" group. PerformClick gets
			// false here, so no Click is raised and the number is not changed by this handler.
			var input = e.Text.ToLower();
			// Empty text (a control-key chord) is in every key's letters, so it maps to no key.
			if (input.Length == 0) return;
			if ("1" == input)
			{
				PerformClick("1", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key1));
			}
			else if ("2abc".Contains(input))
			{
				PerformClick("2", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key2));
			}
			else if ("3def".Contains(input))
			{
				PerformClick("3", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key3));
			}
			else if ("4ghi".Contains(input))
			{
				PerformClick("4", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key4));
			}
			else if ("5jkl".Contains(input))
			{
				PerformClick("5", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key5));
			}
			else if ("6mno".Contains(input))
			{
				PerformClick("6", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key6));
			}
			else if ("7pqrs".Contains(input))
			{
				PerformClick("7", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key7));
			}
			else if ("8tuv".Contains(input))
			{
				PerformClick("8", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key8));
			}
			else if ("9wxyz".Contains(input))
			{
				PerformClick("9", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key9));
			}
			else if ("0+".Contains(input))
			{
				PerformClick("0", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_Key0));
			}
			else if ("#" == input)
			{
				PerformClick("#", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_KeyPound));
			}
			else if ("*" == input)
			{
				PerformClick("*", false);
				KeypadClicked?.Invoke(this, new KeyPadEventArgs(DialpadKey.DialpadKey_KeyStar));
			}
		}

		internal void ReceiveKeyboardEvent(object sender, KeyEventArgs e)
		{
			// While the box has focus, its text input handler covers these keys. Each call ends by
			// focusing the box, so later keys skip this method until focus leaves the box.
			if (AddressBox.IsFocused) return;
			switch (e.Key)
			{
				case Key.NumPad0:
				// OemPlus counts as the 0 key, the same key whose group in the text input handler
				// holds "+".
				case Key.OemPlus:
					PerformClick("0", true);
					break;
				case Key.NumPad1:
					PerformClick("1", true);
					break;
				case Key.NumPad2:
				case Key.A:
				case Key.B:
				case Key.C:
					PerformClick("2", true);
					break;
				case Key.NumPad3:
				case Key.D:
				case Key.E:
				case Key.F:
					PerformClick("3", true);
					break;
				case Key.NumPad4:
				case Key.G:
				case Key.H:
				case Key.I:
					PerformClick("4", true);
					break;
				case Key.NumPad5:
				case Key.J:
				case Key.K:
				case Key.L:
					PerformClick("5", true);
					break;
				case Key.NumPad6:
				case Key.M:
				case Key.N:
				case Key.O:
					PerformClick("6", true);
					break;
				case Key.NumPad7:
				case Key.P:
				case Key.Q:
				case Key.R:
				case Key.S:
					PerformClick("7", true);
					break;
				case Key.NumPad8:
				case Key.T:
				case Key.U:
				case Key.V:
					PerformClick("8", true);
					break;
				case Key.NumPad9:
				case Key.W:
				case Key.X:
				case Key.Y:
				case Key.Z:
					PerformClick("9", true);
					break;
				case Key.Multiply:
					PerformClick("*", true);
					break;
				// Shift+3 is the pound key.
				case Key.D3 when (Keyboard.Modifiers & ModifierKeys.Shift) != 0:
					PerformClick("#", true);
					break;
			}
			FocusInputNumber();
		}

		public void RefreshControls()
		{
			// A one-shot 50 ms delay: the tick stops its own timer, clears keyboard focus and then
			// focuses AddressBox. While running, the timer is held by the dispatcher, so no field
			// is needed.
			var timer = new DispatcherTimer(DispatcherPriority.Normal)
			{
				Interval = TimeSpan.FromMilliseconds(50)
			};
			timer.Tick += (sender, args) =>
			{
				var t = sender as DispatcherTimer;
				t?.Stop();
				Keyboard.ClearFocus();
				AddressBox.Focus();
			};
			timer.Start();
		}

		/// <summary>
		/// Sets the key's pressed flag and, when raiseEvent is true, raises the button's Click. A
		/// separate timer then clears that flag.
		/// </summary>
		private void PerformClick(string key, bool raiseEvent)
		{
			switch (key)
			{
				case "0":
					_viewModel.Key0Pressed = true;
					// The args carry no source, so RaiseEvent makes the button the OriginalSource,
					// which is what buttonKeyPad_Click compares against.
					if (raiseEvent) buttonKeyPad0.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "1":
					_viewModel.Key1Pressed = true;
					if (raiseEvent) buttonKeyPad1.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "2":
					_viewModel.Key2Pressed = true;
					if (raiseEvent) buttonKeyPad2.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "3":
					_viewModel.Key3Pressed = true;
					if (raiseEvent) buttonKeyPad3.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "4":
					_viewModel.Key4Pressed = true;
					if (raiseEvent) buttonKeyPad4.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "5":
					_viewModel.Key5Pressed = true;
					if (raiseEvent) buttonKeyPad5.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "6":
					_viewModel.Key6Pressed = true;
					if (raiseEvent) buttonKeyPad6.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "7":
					_viewModel.Key7Pressed = true;
					if (raiseEvent) buttonKeyPad7.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "8":
					_viewModel.Key8Pressed = true;
					if (raiseEvent) buttonKeyPad8.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "9":
					_viewModel.Key9Pressed = true;
					if (raiseEvent) buttonKeyPad9.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "*":
					_viewModel.KeyStarPressed = true;
					if (raiseEvent) buttonKeyPadStar.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
				case "#":
					_viewModel.KeyPoundPressed = true;
					if (raiseEvent) buttonKeyPadSharp.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					break;
			}
			// Each call gets its own 100 ms timer tagged with its key, so every press clears its
			// own flag. Example: pressing "5" at 0 ms and again at 60 ms sets the flag twice. The
			// first timer clears it at 100 ms, and the second clears it again at 160 ms.
			var timer = new DispatcherTimer(DispatcherPriority.Normal)
			{
				Interval = TimeSpan.FromMilliseconds(100),
				Tag = key
			};
			timer.Tick += (o, args) =>
			{
				// A missing sender or an unknown key leaves a tag that matches no case, so no flag
				// is reset.
				var tag = string.Empty;
				var t = o as DispatcherTimer;
				if (t != null)
				{
					tag = t.Tag as string;
					t.Stop();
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
			timer.Start();
		}
	}
}

/*
 * Moves notification requests onto a WPF dispatcher thread and passes them to registered
 * notification areas, which are shown over the screen. Each public method checks thread access
 * and, when called from another thread, queues a call to itself through BeginInvoke and returns.
 * The overlay window and the area list are static, so every instance of the manager shares them.
 * Areas join the list through AddArea, and only areas whose Name equals ScreenArea receive calls.
 * The show methods create the overlay window on first use.
 */
namespace com.daldator.eqall.windows.Services {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Threading;

	using com.daldator.eqall.windows.CustomControls.Notification;
	using com.daldator.eqall.windows.Views;
	using com.daldator.eqall.windows.ViewModel;

	public class NotificationManager {
		private readonly Dispatcher _dispatcher;

		/// <summary>
		/// With no dispatcher given, it uses the running application's dispatcher, or the calling
		/// thread's dispatcher when Application.Current is null.
		/// </summary>
		public NotificationManager( Dispatcher dispatcher = null ) {
			if ( dispatcher == null )
				dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

			this._dispatcher = dispatcher;
		}

		public void ShowNotification( object content, TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null ) {
			if ( !this._dispatcher.CheckAccess( ) ) {
				// BeginInvoke does not wait, so the caller returns before the notification
				// appears.
				this._dispatcher.BeginInvoke( new Action( ( ) => { this.ShowNotification( content, expirationTime, onClick, onClose ); } ) );
				return;
			}

			// General notifications default to 5 seconds.
			if ( expirationTime == null )
				expirationTime = TimeSpan.FromSeconds( 5 );

			// The window is created only once, sized to the work area (the screen minus the
			// taskbar). It is then reused by all show methods and instances.
			if ( _window == null ) {
				Rect area = System.Windows.SystemParameters.WorkArea;
				_window = new ScreenOverlayWindow {
					Left   = area.Left,
					Top    = area.Top,
					Width  = area.Width,
					Height = area.Height
				};
				_window.Show( );
			}

			// If no matching area has been registered, nothing is shown, but the window is still
			// created.
			foreach ( NotificationArea area in from a in Areas where a.Name == ScreenArea select a ) {
				area.ShowNotification( content, expirationTime.Value, onClick, onClose );
			}
		}

		public void HideNotification( object content ) {
			if ( !this._dispatcher.CheckAccess( ) ) {
				this._dispatcher.BeginInvoke( (Action)( () => { this.HideNotification( content ); } ) );
				return;
			}

			foreach ( NotificationArea area in from a in Areas where a.Name == ScreenArea select a ) {
				area.HideNotification( content );
			}
		}

		public void HideAllMessageNotifications( ) {
			if ( !this._dispatcher.CheckAccess( ) ) {
				this._dispatcher.BeginInvoke( (Action)( ( ) => { this.HideAllMessageNotifications( ); } ) );
				return;
			}

			foreach ( NotificationArea area in from a in Areas where a.Name == ScreenArea select a ) {
				// The area is called again each time it returns true and stops at the first false.
				while ( area.HideAllMessageNotifications( ) ) { }
			}
		}

		/// <summary>
		/// There is no default expiration here, so a null value goes to the area unchanged.
		/// </summary>
		public void ShowNewCall( object content, Action<CallViewModel> acceptAction, Action<CallViewModel> acceptVideoAction, Action<CallViewModel> declineAction, TimeSpan? expirationTime = null ) {
			if ( !this._dispatcher.CheckAccess( ) ) {
				this._dispatcher.BeginInvoke( new Action( ( ) => { this.ShowNewCall( content, acceptAction, acceptVideoAction, declineAction, expirationTime ); } ) );
				return;
			}

			if ( _window == null ) {
				Rect area = System.Windows.SystemParameters.WorkArea;
				_window = new ScreenOverlayWindow {
					Left   = area.Left,
					Top    = area.Top,
					Width  = area.Width,
					Height = area.Height
				};
				_window.Show( );
			}

			foreach ( NotificationArea area in from a in Areas where a.Name == ScreenArea select a ) {
				area.ShowNewCall( content, acceptAction, acceptVideoAction, declineAction, expirationTime );
			}
		}

		public void ShowNewMessage( object content, Action<ChatMessageViewModel> replyAction, Action<ChatMessageViewModel> hideAllMessagesAction, TimeSpan? expirationTime = null ) {
			if ( !this._dispatcher.CheckAccess( ) ) {
				this._dispatcher.BeginInvoke( new Action( ( ) => { this.ShowNewMessage( content, replyAction, hideAllMessagesAction, expirationTime ); } ) );
				return;
			}

			// Messages default to 30 seconds.
			if ( expirationTime == null )
				expirationTime = TimeSpan.FromSeconds( 30 );

			if ( _window == null ) {
				Rect area = System.Windows.SystemParameters.WorkArea;
				_window = new ScreenOverlayWindow {
					Left   = area.Left,
					Top    = area.Top,
					Width  = area.Width,
					Height = area.Height
				};
				_window.Show( );
			}

			foreach ( NotificationArea area in from a in Areas where a.Name == ScreenArea select a ) {
				area.ShowNewMessage( content, replyAction, hideAllMessagesAction, expirationTime );
			}
		}

		private static readonly List<NotificationArea> Areas = new List<NotificationArea>( );
		private static ScreenOverlayWindow             _window;
		private const string                           ScreenArea = "";
		/// <summary>
		/// Duplicates are not checked, so an area added twice handles every call twice.
		/// </summary>
		internal static void AddArea( NotificationArea area ) {
			Areas.Add( area );
		}
	}
}

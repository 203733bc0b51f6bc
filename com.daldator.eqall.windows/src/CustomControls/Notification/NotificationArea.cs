/*
 * Each notification is kept twice: its content object goes into Items for display, and an Entry
 * with its callbacks and optional timer goes into _entries. The Show methods build an Entry and
 * pass it to Add. The template buttons send commands with the content as parameter, and every
 * handler looks the Entry up by content equality through Find. Every way out (a command, an
 * expired timer, HideNotification or HideAllMessageNotifications) goes through Remove, which takes
 * the entry out of both lists and runs OnClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.Notification
{
    /// <summary>
    /// Shows notifications stacked in a corner. Each item is the content itself, so
    /// NotificationTemplateSelector picks its template by type; the buttons of the templates
    /// send the commands below with the content as parameter. An area registers itself with
    /// NotificationManager, which shows notifications in the unnamed areas.
    /// </summary>
    public class NotificationArea : ItemsControl
    {
        /// <summary>
        /// Each command's parameter is the notification content. The constructor binds the commands
        /// on the area itself, so they work only from inside it.
        /// </summary>
        public static readonly RoutedCommand OpenCommand = new RoutedCommand();
        public static readonly RoutedCommand CloseCommand = new RoutedCommand();
        public static readonly RoutedCommand AcceptCommand = new RoutedCommand();
        public static readonly RoutedCommand AcceptVideoCommand = new RoutedCommand();
        public static readonly RoutedCommand DeclineCommand = new RoutedCommand();
        public static readonly RoutedCommand ReplyCommand = new RoutedCommand();

        /// <summary>
        /// The change callback runs only when Position changes, so the default BottomRight is never
        /// applied by it.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position",
            typeof(NotificationPosition), typeof(NotificationArea),
            new PropertyMetadata(NotificationPosition.BottomRight, OnPositionChanged));

        /// <summary>
        /// What one shown notification does on its buttons and when it expires.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// This is both the key that Find matches with Equals and the object placed in Items.
            /// </summary>
            public object Content;
            /// <summary>
            /// This stays null when no expiration time was given. Such a notification stays until
            /// it is removed some other way.
            /// </summary>
            public DispatcherTimer Timer;
            public Action OnClick;
            public Action OnClose;
            public Action<CallViewModel> Accept;
            public Action<CallViewModel> AcceptVideo;
            public Action<CallViewModel> Decline;
            public Action<ChatMessageViewModel> Reply;
            public Action<ChatMessageViewModel> Open;
        }

        /// <summary>
        /// This list runs in step with Items, in the same order, so a content object can be traced
        /// back to its callbacks.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();

        public NotificationArea()
        {
            ItemTemplateSelector = new NotificationTemplateSelector();
            // The default Position raises no change callback, so the alignment and panel for
            // BottomRight are set here.
            ApplyPosition();

            CommandBindings.Add(new CommandBinding(OpenCommand, OnOpen, CanExecuteAny));
            CommandBindings.Add(new CommandBinding(CloseCommand, OnClose, CanExecuteAny));
            CommandBindings.Add(new CommandBinding(AcceptCommand, OnAccept, CanExecuteAny));
            CommandBindings.Add(new CommandBinding(AcceptVideoCommand, OnAcceptVideo, CanAcceptVideo));
            CommandBindings.Add(new CommandBinding(DeclineCommand, OnDecline, CanExecuteAny));
            CommandBindings.Add(new CommandBinding(ReplyCommand, OnReply, CanExecuteAny));

            NotificationManager.AddArea(this);
        }

        public NotificationPosition Position
        {
            get { return (NotificationPosition)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public void ShowNotification(object content, TimeSpan expirationTime, Action onClick, Action onClose)
        {
            // The TimeSpan here is never null, so plain notifications always expire.
            Add(new Entry {Content = content, OnClick = onClick, OnClose = onClose}, expirationTime);
        }

        public void ShowNewCall(object content, Action<CallViewModel> accept, Action<CallViewModel> acceptVideo,
            Action<CallViewModel> decline, TimeSpan? expirationTime)
        {
            Add(new Entry {Content = content, Accept = accept, AcceptVideo = acceptVideo, Decline = decline}, expirationTime);
        }

        public void ShowNewMessage(object content, Action<ChatMessageViewModel> reply,
            Action<ChatMessageViewModel> hideAllMessages, TimeSpan? expirationTime)
        {
            Add(new Entry {Content = content, Reply = reply, Open = hideAllMessages}, expirationTime);
        }

        public void HideNotification(object content)
        {
            Entry entry = Find(content);
            if (entry != null)
            {
                Remove(entry);
            }
        }

        /// <summary>
        /// Removes every message notification. Returns false once none was left to remove.
        /// </summary>
        public bool HideAllMessageNotifications()
        {
            // The list is copied first because Remove changes _entries, and changing it inside the
            // foreach would throw.
            List<Entry> messages = _entries.Where(entry => entry.Content is ChatMessageViewModel).ToList();
            foreach (Entry entry in messages)
            {
                Remove(entry);
            }
            return messages.Count > 0;
        }

        private void Add(Entry entry, TimeSpan? expirationTime)
        {
            _entries.Add(entry);
            Items.Add(entry.Content);
            // The buttons ask again once their CommandParameter binding holds the content.
            CommandManager.InvalidateRequerySuggested();
            // A null expiration time creates no timer.
            if (expirationTime != null)
            {
                entry.Timer = new DispatcherTimer {Interval = expirationTime.Value};
                // The timer ticks once in effect, because Remove stops it.
                entry.Timer.Tick += (sender, args) => Remove(entry);
                entry.Timer.Start();
            }
        }

        private void Remove(Entry entry)
        {
            // Remove may be called more than once for the same entry, for example by a timer that
            // fires after a button was used. Only the first call does anything, so OnClose never
            // runs twice.
            if (!_entries.Remove(entry))
            {
                return;
            }
            entry.Timer?.Stop();
            Items.Remove(entry.Content);
            // OnClose runs on every way out, including expiry and the call or message buttons, not
            // only on the close button.
            entry.OnClose?.Invoke();
        }

        private Entry Find(object content)
        {
            // With two equal contents, the first entry is found, and Items.Remove also removes the
            // first equal item.
            return _entries.FirstOrDefault(entry => Equals(entry.Content, content));
        }

        private void CanExecuteAny(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Find(e.Parameter) != null;
        }

        private void CanAcceptVideo(object sender, CanExecuteRoutedEventArgs e)
        {
            // The button stays disabled when the entry is gone or was given no AcceptVideo action.
            e.CanExecute = Find(e.Parameter)?.AcceptVideo != null;
        }

        /// <summary>
        /// Each action removes its notification after it has run.
        /// </summary>
        private void OnOpen(object sender, ExecutedRoutedEventArgs e)
        {
            Entry entry = Find(e.Parameter);
            if (entry == null) return;
            // Both callbacks may run. The message callback gets null when the content is not a
            // ChatMessageViewModel.
            entry.OnClick?.Invoke();
            entry.Open?.Invoke(entry.Content as ChatMessageViewModel);
            // If a callback already removed this entry, for example through
            // HideAllMessageNotifications, this call returns early.
            Remove(entry);
        }

        private void OnClose(object sender, ExecutedRoutedEventArgs e)
        {
            HideNotification(e.Parameter);
        }

        private void OnAccept(object sender, ExecutedRoutedEventArgs e)
        {
            RunCallAction(e.Parameter, entry => entry.Accept);
        }

        private void OnAcceptVideo(object sender, ExecutedRoutedEventArgs e)
        {
            RunCallAction(e.Parameter, entry => entry.AcceptVideo);
        }

        private void OnDecline(object sender, ExecutedRoutedEventArgs e)
        {
            RunCallAction(e.Parameter, entry => entry.Decline);
        }

        private void RunCallAction(object content, Func<Entry, Action<CallViewModel>> action)
        {
            Entry entry = Find(content);
            if (entry == null) return;
            // The selector picks Accept, AcceptVideo or Decline. When the chosen action is null
            // nothing runs, but the notification is still removed.
            action(entry)?.Invoke(entry.Content as CallViewModel);
            Remove(entry);
        }

        private void OnReply(object sender, ExecutedRoutedEventArgs e)
        {
            Entry entry = Find(e.Parameter);
            if (entry == null) return;
            entry.Reply?.Invoke(entry.Content as ChatMessageViewModel);
            Remove(entry);
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NotificationArea)d).ApplyPosition();
        }

        /// <summary>
        /// The area sits in its corner. In the bottom corners the newest notification is laid out
        /// on top, so the stack grows upwards.
        /// </summary>
        private void ApplyPosition()
        {
            // For TopLeft both flags are false, giving Top/Left alignment and no reversing. For
            // the default BottomRight both are true, giving Bottom/Right alignment with the newest
            // item on top.
            bool bottom = Position == NotificationPosition.BottomLeft || Position == NotificationPosition.BottomRight;
            bool right = Position == NotificationPosition.TopRight || Position == NotificationPosition.BottomRight;
            VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            var panel = new FrameworkElementFactory(typeof(ReversibleStackPanel));
            // A new panel template is built on every change, so the panel is recreated with the
            // new order.
            panel.SetValue(ReversibleStackPanel.ReverseOrderProperty, bottom);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }
}

/*
 * Shows one conversation in the chat list and passes user actions to its ChatViewModel. The select
 * handler and grid clicks start the chat. The delete handler asks for Yes/No confirmation in a
 * Metro dialog over the main window, then asks the view model to delete the chat, passing this
 * control.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using com.daldator.eqall.windows.ViewModel;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace com.daldator.eqall.windows.CustomControls.Messaging
{
    /// <summary>
    /// Interaction logic for ChatItemCtrl.xaml
    /// </summary>
    public partial class ChatItemCtrl : UserControl
    {
        #region Public Prop

        public ChatViewModel ChatModel { get; set; }

        public string ConversationOwner
        {
            get
            {
                // Null when either the view model or its contact model is absent.
                return ChatModel?.ContactModel?.ContactUI;
            }
        }

        #endregion

        public ChatItemCtrl()
        {
            InitializeComponent();
        }

        public ChatItemCtrl(ChatViewModel vm) : this()
        {
            ChatModel = vm;
            DataContext = ChatModel;
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            DeleteChatRoom();
        }

        private async void DeleteChatRoom()
        {
            var window = Application.Current.MainWindow as MetroWindow;
            var mySettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                ColorScheme = (MetroDialogColorScheme)3,
                DialogTitleFontSize = 18.0,
                DialogMessageFontSize = 13.0
            };

            var result = await DialogManager.ShowMessageAsync(window, "Delete Chat", "Do you want to delete selected chat?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
            if (result == MessageDialogResult.Affirmative)
            {
                // Only a Yes answer deletes; any other dialog result leaves the chat in place.
                ChatModel?.DeleteChat(this);
            }
        }

        private void SelecteChat(object sender, RoutedEventArgs e)
        {
            ChatModel?.StartChat();
        }

        private void OnGridClicked(object sender, MouseButtonEventArgs e)
        {
            // Uses the element directly under the pointer, not the event source, so clicks landing
            // on a Button or Border do not also start the chat.
            var sourceCtrl = Mouse.DirectlyOver;
            if (sourceCtrl is Button || sourceCtrl is Border)
            {
                return;
            }
            ChatModel?.StartChat();
        }
    }
}

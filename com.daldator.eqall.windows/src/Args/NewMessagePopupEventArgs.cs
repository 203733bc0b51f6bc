/*
 * Carries a chat message view model for a popup, plus the ActivateWindow flag; both are set once
 * in the constructor and are read-only afterwards.
 */
using com.daldator.eqall.windows.ViewModel;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class NewMessagePopupEventArgs : EventArgs
    {
        public NewMessagePopupEventArgs(ChatMessageViewModel model, bool activate)
        {
            ChatMessageModel = model;
            ActivateWindow = activate;
        }

        public ChatMessageViewModel ChatMessageModel { get; }
        public bool ActivateWindow { get; }
    }
}

/*
 * Holds a chat receiver string and a contact view model, both freely settable.
 */
using com.daldator.eqall.windows.ViewModel;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class StartChatEventArgs : EventArgs
    {
        public string Receiver { get; set; }

        public ContactViewModel ContactModel { get; set; }
    }
}

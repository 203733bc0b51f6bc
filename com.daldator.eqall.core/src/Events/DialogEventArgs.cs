using System;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class DialogEventArgs : EventArgs
    {
        public Event EventOrigin { get; set; }

        /// <summary>
        /// The monitored extension (its user part names the key).
        /// </summary>
        public string Resource { get; set; }
        public DialogState State { get; set; }
        public DialogStateDirection Direction { get; set; }
        public string CallId { get; set; }
    }
}

/*
 * Holds a programmable key: the stored Category and Value, plus live dialog and subscription
 * values. Only Category and Value go into XML, because the live ones carry XmlIgnore. Each live
 * setter stores its value and then raises PropertyChanged with its own name, so bound views follow
 * the monitored extension.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A programmable key of a line. The dialog and subscription state are live values that
    /// follow the monitored extension.
    /// </summary>
    public class MultiProgrammableKey : INotifyPropertyChanged
    {
        /// <summary>
        /// A new or freshly loaded key starts unoccupied, with no direction and no subscription.
        /// </summary>
        private DialogState _dlgState = DialogState.NotOccupied;
        private DialogStateDirection _direction = DialogStateDirection.None;
        private string _callId;
        private SubscriptionState _subState = SubscriptionState.None;

        public event PropertyChangedEventHandler PropertyChanged;

        public MpkType Category { get; set; }
        public string Value { get; set; }

        [XmlIgnore]
        public DialogState DlgState
        {
            get { return _dlgState; }
            set { _dlgState = value; OnPropertyChanged("DlgState"); }
        }

        [XmlIgnore]
        public DialogStateDirection Direction
        {
            get { return _direction; }
            set { _direction = value; OnPropertyChanged("Direction"); }
        }

        [XmlIgnore]
        public string CallId
        {
            get { return _callId; }
            set { _callId = value; OnPropertyChanged("CallId"); }
        }

        [XmlIgnore]
        public SubscriptionState SubState
        {
            get { return _subState; }
            set { _subState = value; OnPropertyChanged("SubState"); }
        }

        /// <summary>
        /// Raises the event on every set, even when the value has not changed.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

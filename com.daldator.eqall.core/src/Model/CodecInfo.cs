using System.ComponentModel;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A codec row of a line: Status is the user's on/off choice, IsAccessible whether the
    /// engine can use the codec.
    /// </summary>
    public class CodecInfo : INotifyPropertyChanged
    {
        private bool _status;

        public event PropertyChangedEventHandler PropertyChanged;

        public string CodecName { get; set; }
        public int Rate { get; set; }
        public int Channels { get; set; }
        public bool IsAccessible { get; set; }

        public bool Status
        {
            get { return _status; }
            set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status")); }
        }
    }
}

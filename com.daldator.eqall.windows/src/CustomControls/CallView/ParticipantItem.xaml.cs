using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.CallView
{
    /// <summary>
    /// Interaction logic for ParticipantItem.xaml
    /// </summary>
    public partial class ParticipantItem : UserControl
    {
        private CallViewModel _model;
        public CallViewModel Model { get { return _model; } }
        /// <summary>
        /// Constructor
        /// </summary>
        public ParticipantItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Parameterized Constructor where a view model of type CallViewModel is passed.
        /// </summary>
        /// <param name="vm">Associated view model with the current user control.</param>
        public ParticipantItem(CallViewModel vm) : this()
        {
            // The parameterless constructor leaves Model null and inherits DataContext. This one
            // ties both to vm, so bindings and Model always refer to the same object.
            _model = vm;
            DataContext = _model;
        }
    }
}

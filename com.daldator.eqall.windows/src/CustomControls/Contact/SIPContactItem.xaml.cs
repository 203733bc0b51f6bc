/*
 * SIP contact list item built on BaseContactItem. Its Contact comes from the ContactViewModel held
 * in Model, so it is null when no model is set. The parameterized constructor chains to the
 * default one, which loads the XAML before Model and DataContext are assigned.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;
using com.daldator.eqall.windows.ViewModel;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    /// Interaction logic for SIPContactItem.xaml
    /// </summary>
    public partial class SIPContactItem : BaseContactItem
    {
        public override com.daldator.eqall.core.Model.Contact Contact => Model?.Contact;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SIPContactItem() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize using specified ContactViewModel.
        /// </summary>
        /// <param name="vm">ContactViewModel</param>
        public SIPContactItem(ContactViewModel vm) : this()
        {
            // The same object serves as Model for Contact and as DataContext for the XAML
            // bindings.
            Model = vm;
            this.DataContext = Model;
        }
    }
}

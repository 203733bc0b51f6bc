/*
 * Contact list item built on BaseContactItem. The view-model constructor stores the
 * ContactViewModel in Model and binds the XAML to it, and Contact reads through Model, so it
 * yields null until a model is set.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Utilities;
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    /// Interaction logic for OutlookContactItem.xaml
    /// </summary>
    public partial class OutlookContactItem : BaseContactItem
    {
        public override com.daldator.eqall.core.Model.Contact Contact => Model?.Contact;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public OutlookContactItem():base()
        {
            InitializeComponent();
        }

        public OutlookContactItem(ContactViewModel vm) : this()
        {
            Model = vm;
            this.DataContext = Model;
        }
    }
}

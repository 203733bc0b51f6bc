using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    /// Interaction logic for PhonebookContactItem.xaml
    /// </summary>
    public partial class PhonebookContactItem : BaseContactItem
    {
        /// <summary>
        /// Null until a view model is assigned, so an item built with the default constructor
        /// reports no phonebook entry.
        /// </summary>
        public override PhonebookItem PhoneBookContact => Model?.PhonebookContact;

        public override Account Account => Model?.Account;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PhonebookContactItem():base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize using specified ContactViewModel.
        /// </summary>
        /// <param name="vm">ContactViewModel</param>
        public PhonebookContactItem(ContactViewModel vm):this()
        {
            // The same view model backs both the overrides above and the XAML bindings.
            Model = vm;
            this.DataContext = Model;
        }
    }
}

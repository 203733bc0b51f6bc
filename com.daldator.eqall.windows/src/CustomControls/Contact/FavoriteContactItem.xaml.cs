/*
 * A contact item control that overrides the base item's Contact, PhoneBookContact and Account to
 * read them from its ContactViewModel, and binds its XAML to that same view model.
 */
using System.Windows.Controls;
using com.daldator.eqall.windows.ViewModel;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    public partial class FavoriteContactItem : BaseContactItem
    {

        /// <summary>
        /// Stored on the control itself and not read from Model, so it has to be set separately.
        /// </summary>
        public override string FavoriteNumber { get; set; }

        public override com.daldator.eqall.core.Model.Contact Contact
        {
            get
            {
                // Yields null until a view model is assigned, as after the parameterless
                // constructor.
                return Model?.Contact;
            }
        }

        public override com.daldator.eqall.core.Model.PhonebookItem PhoneBookContact
        {
            get
            {
                return Model?.PhonebookContact;
            }
        }

        public override com.daldator.eqall.core.Model.Account Account
        {
            get
            {
                return Model?.Account;
            }
        }

        public FavoriteContactItem()
        {
            InitializeComponent();
        }

        public FavoriteContactItem(ContactViewModel vm) : this()
        {
            Model = vm;
            DataContext = Model;
        }
    }
}

using com.daldator.eqall.core.Enums;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using log4net;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    /// Interaction logic for ContactListCtrl.xaml
    /// </summary>
    public partial class ContactListCtrl : UserControl
    {
        #region DATA

        /// <summary>
        /// Kept alongside DataContext so FilterContacts can reach the view model without a cast. It
        /// stays null until SetDataContext is called.
        /// </summary>
        private ContactsViewModel _contactsViewModel;

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ContactListCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assign target ContactsViewModel.
        /// </summary>
        /// <param name="viewModel">ContactsViewModel</param>
        public void SetDataContext(ContactsViewModel viewModel)
        {
            _contactsViewModel = viewModel;
            DataContext = viewModel;
        }

        #endregion

        #region EVENT HANDLERS

        private void ShowOutlookContacts(object sender, RoutedEventArgs e)
        {
            _contactsViewModel.ContactListType = ContactType.OutLook;
        }

        private void ShowSipContacts(object sender, RoutedEventArgs e)
        {
            _contactsViewModel.ContactListType = ContactType.Contact;
        }

        private void ShowPhonebookContacts(object sender, RoutedEventArgs e)
        {
            _contactsViewModel.ContactListType = ContactType.PhoneBook;
        }

        private void ShowFavoriteContacts(object sender, RoutedEventArgs e)
        {
            _contactsViewModel.ContactListType = ContactType.Favorites;
        }

        /// <summary>
        /// Occurred when Filter text box got focus.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // The hint stays hidden for as long as the box has focus, whatever its text.
            HintText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Occurred when Filter text box lost focus.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // On leaving the box, the hint returns only when it is empty. Any text, even spaces,
            // keeps it hidden.
            HintText.Visibility = SearchTextBox.Text == "" ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Filter contacts in the list.
        /// </summary>
        /// <param name="sender">TextBox</param>
        /// <param name="e"></param>
        private void FilterContacts(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke and passes the raw text to the view model. SetDataContext
            // must have been called first, otherwise this throws a NullReferenceException.
            _contactsViewModel.EventSearchCriteria = SearchTextBox.Text;
        }

        /// <summary>
        /// Occurred when control is loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion
    }
}

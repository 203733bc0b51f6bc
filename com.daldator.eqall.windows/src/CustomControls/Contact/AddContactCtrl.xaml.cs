/*
 * Code-behind for the contact add and edit form, bound to a ContactEditViewModel. On accept, it
 * updates the cached avatar thumbnail, saves the contact through the contact service, and returns
 * to the contact list. Before overwriting a contact that already uses the same remote address, it
 * asks the user. SetDataContext must run before any handler, because every handler reads
 * _viewModel.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;
using com.daldator.eqall.windows.ViewModel;
using log4net;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    /// Interaction logic for AddContactCtrl.xaml
    /// </summary>
    public partial class AddContactCtrl : UserControl
    {
        /// <summary>
        /// Used only to record avatar thumbnail failures; file-delete failures go to the console
        /// instead.
        /// </summary>
        static readonly ILog LOG = LogManager.GetLogger(typeof(AddContactCtrl));

        #region DATA MEMBERS

        /// <summary>
        /// Assigned only by SetDataContext and null until then.
        /// </summary>
        private ContactEditViewModel _viewModel;

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AddContactCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bind with the control.
        /// </summary>
        /// <param name="model">ContactEditViewModel</param>
        public void SetDataContext(ContactEditViewModel model)
        {
            _viewModel = model;
            // Points the XAML bindings at the same view model the handlers read.
            DataContext = _viewModel;
        }

        #endregion

        #region EVENT HANDLERS

        private void OnGoBack(object sender, RoutedEventArgs e)
        {
            // Leaves without saving, and the avatar cache is not touched.
            _viewModel.GotoContacts();
        }

        /// <summary>
        /// Avatar cache work runs first, then the awaited save, then navigation, so the list is
        /// shown only after the contact is stored.
        /// </summary>
        private async void ExecuteAcceptCommand(object sender, RoutedEventArgs e)
        {
            // Copy file to avatar cache
            if (!string.IsNullOrEmpty(_viewModel.NewAvatarPath)) // if there is a new avatar specified.
            {
                if (!string.IsNullOrEmpty(_viewModel.AvatarPath)) // remove existing avatar cache file if has 
                {
                    // The cache name depends on the new file's extension, so without this an old
                    // avatar with another extension would stay behind.
                    DeleteFile(_viewModel.AvatarPath);
                }

                // Copy file to the avatar cache
                string tmpCachePath = ServiceManager.Instance.BuildContactsCachePath(_viewModel.Remote + Path.GetExtension(_viewModel.NewAvatarPath));
                // Clears the target so the thumbnail is written fresh.
                DeleteFile(tmpCachePath);
                try
                {
                    // Stores a 64 by 64 thumbnail, not the source image; a failure is only logged,
                    // so the contact is still saved.
                    ImageHelper.SaveThumbnail(_viewModel.NewAvatarPath, tmpCachePath, 64, 64);
                }
                catch (Exception ex)
                {
                    LOG.Error("Failed to copy file: " + _viewModel.NewAvatarPath + " -> " + tmpCachePath + ". Cause: " + ex.Message);
                }
            }
            else if (!string.IsNullOrEmpty(_viewModel.AvatarPath))
            {
                // With no new image, a changed avatar means it was cleared, so the cached file is
                // removed.
                if (_viewModel.AvatarChanged) // If contact changed with null avatar(empty avatar)
                    DeleteFile(_viewModel.AvatarPath); // Remove up-to-date avatar file.
            }

            // When the overwrite prompt is shown, the save and GotoContacts wait for the answer.
            await AddOrUpdateContact();
            // Also runs when the user declines the overwrite, because AddOrUpdateContact then just
            // returns early.
            _viewModel.GotoContacts();
        }

        private void DeleteFile(string filePath)
        {
            // A missing file is a no-op, and delete errors are printed and swallowed so the caller
            // carries on.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to remove file: " + filePath + " Cause: " + ex.Message);
                }
            }
        }

        async private Task AddOrUpdateContact()
        {
            // Looks up by remote address to find a contact that would be duplicated.
            com.daldator.eqall.core.Model.Contact existingContact = ServiceManager.Instance.ContactService.FindPersonalContact(_viewModel.Remote);
            Console.WriteLine("Contact = " + existingContact + "  REmote: " + _viewModel.Remote);
            if (existingContact != null)
            {
                // Asks when adding, or when editing a contact other than the one found; for
                // example, editing "bob" to use a remote owned by "carol" prompts.
                if (_viewModel.Contact == null || !existingContact.Username.Equals(_viewModel.Contact.Username) || _viewModel.IsAddMode)
                {
                    MahApps.Metro.Controls.MetroWindow window = Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow;
                    var settings = new MetroDialogSettings
                    {
                        AffirmativeButtonText = "Yes",
                        NegativeButtonText = "No",
                        ColorScheme = (MetroDialogColorScheme)3,
                        DialogTitleFontSize = 18,
                        DialogMessageFontSize = 13
                    };

                    MessageDialogResult result = await window.ShowMessageAsync("Add Contact", "Do you want to update existing contact " + existingContact.ContactName_ForUI + "?", MessageDialogStyle.AffirmativeAndNegative, settings);

                    if (result != MessageDialogResult.Affirmative)
                    {
                        return;
                    }
                    // After a Yes, switching to edit mode makes the save update the found contact
                    // instead of adding a second one.
                    _viewModel.IsAddMode = false;
                }
            }

            if (_viewModel.IsAddMode)
            {
                ServiceManager.Instance.ContactService.AddLinphoneContact(_viewModel.FirstName + " " + _viewModel.LastName,
                    _viewModel.Remote, App.DefaultDomain);
            }
            else
            {
                // The contact found by remote address takes precedence over the one being edited.
                ServiceManager.Instance.ContactService.EditLinphoneContact(existingContact != null ? existingContact : _viewModel.Contact,
                    _viewModel.FirstName + " " + _viewModel.LastName, _viewModel.Remote, App.DefaultDomain);
            }
        }

        /// <summary>
        /// Pushes each keystroke to the view model immediately, so a later read of the view model
        /// sees the current text.
        /// </summary>
        private void OnTextUpdated(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void OnSelectImage(object sender, MouseButtonEventArgs e)
        {
            // Clicking the image runs the same command as the view model's image selection.
            _viewModel.SelectImageCommand.Execute(null);
        }

        #endregion
    }
}

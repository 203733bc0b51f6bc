/*
 * Base class for contact list rows. It exposes display text, separator state and a favorite
 * number, and turns row clicks and menu events into calls on the attached ContactViewModel.
 * Clicking the text either places a call or toggles selection. Edit is passed straight to the view
 * model. Delete first asks the user to confirm in a MahApps message dialog. Model must be assigned
 * before any handler runs, because the handlers use it without a null check.
 */
using System;
using com.daldator.eqall.windows.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;
using com.daldator.eqall.core.Model;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    public class BaseContactItem : UserControl, ContactListItem
    {
        private string _displayText;

        /// <summary>
        /// When Model is set, this returns Model.ContactUI and ignores the stored _displayText, so
        /// a value assigned while a model is attached stays hidden.
        /// </summary>
        public virtual string DisplayText
        {
            get
            {
                if(Model != null)
                {
                    return Model.ContactUI;
                }
                return _displayText;
            }
            set
            {
                _displayText = value;
            }
        }

        public virtual bool IsSeparator { get; set; }

        public virtual string FavoriteNumber
        {
            get;
            set;
        }

        /// <summary>
        /// The base class returns null here and in PhoneBookContact and Account; all three are
        /// virtual so derived rows can supply their own data.
        /// </summary>
        public virtual core.Model.Contact Contact
        {
            get
            {
                return null;
            }
        }

        public virtual PhonebookItem PhoneBookContact
        {
            get
            {
                return null;
            }
        }

        public virtual Account Account
        {
            get
            {
                return null;
            }
        }

        public ContactViewModel Model { get; set; }

        /// <summary>
        /// A FavoriteContactItem row dials its FavoriteNumber through MakeCallCommand, while every
        /// other row flips the model's IsSelected.
        /// </summary>
        protected void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this is FavoriteContactItem)
            {
                Model.MakeCallCommand.Execute(FavoriteNumber);
            }
            else
                Model.IsSelected = !Model.IsSelected;
        }

        protected void OnEdit(object sender, RoutedEventArgs e)
        {
            Model.UpdateContact();
        }

        protected void OnDelete(object sender, RoutedEventArgs e)
        {
            DeleteContact();
        }

        /// <summary>
        /// This is async void so the synchronous OnDelete can start it. The dialog is shown over
        /// the application's main window, cast to MetroWindow.
        /// </summary>
        private async void DeleteContact()
        {
            MahApps.Metro.Controls.MetroWindow metroWindow = (Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow);

            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                ColorScheme = (MetroDialogColorScheme)3,
                DialogTitleFontSize = 18,
                DialogMessageFontSize = 13
            };

            var result = await DialogManager.ShowMessageAsync(metroWindow, "Delete Contact", "Do you want to delete contact?", MessageDialogStyle.AffirmativeAndNegative, settings);

            // Any result other than Affirmative leaves the contact untouched.
            if (result != MessageDialogResult.Affirmative)
            {
                return;
            }

            Model.DeleteContact();
        }
    }
}

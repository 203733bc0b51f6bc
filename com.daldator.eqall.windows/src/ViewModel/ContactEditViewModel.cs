/*
 * Holds the editable state of a contact form for a WPF view: first and last name, remote number
 * and avatar. Each setter raises a property-change notification so that bindings refresh. The
 * three text setters also raise one for AllowAccept, so the accept state is checked again whenever
 * the input changes. The avatar is either picked through a file dialog, whose FileOk handler loads
 * the image through ImageHelper, or reset by a command that only flips flags. GotoContacts raises
 * GoToContactsRequested so that listeners can leave the form.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Utilities;
using Microsoft.Win32;

namespace com.daldator.eqall.windows.ViewModel
{
    public class ContactEditViewModel : ViewModelBase
    {
        #region private Fields

        private string _title;
        private bool _isAddMode;
        private string _firstName;
        private string _lastName;
        private string _remoteNumber;
        private string _avatarPath = string.Empty;
        private ImageSource _avatar;
        private readonly string _originAvatarPath = string.Empty;
        private bool _isDefaultAvatar;
        private readonly IContactsService _contactService;
        #endregion
        #region public Fields
        /// <summary>
        /// Raised only by GotoContacts, with EventArgs.Empty; if no handler is attached, the
        /// null-conditional invoke does nothing.
        /// </summary>
        public event EventHandler GoToContactsRequested;
        #endregion
        #region Ctor

        public ContactEditViewModel(IContactsService service)
        {
            _contactService = service;
        }
        #endregion
        #region Helper Methods

        internal void GotoContacts()
        {
            GoToContactsRequested?.Invoke(this, EventArgs.Empty);
        } 
        #endregion

        #region Properties
        public com.daldator.eqall.core.Model.Contact Contact { get; set; }

        public bool IsAddMode
        {
            get { return _isAddMode; }
            set
            {
                _isAddMode = value;
                OnPropertyChanged("IsAddMode");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        public string FirstName
        {
            get { return _firstName; }
            set
            {
                _firstName = value;
                OnPropertyChanged("FirstName");
                // AllowAccept is computed and has no setter, so every input that feeds it must
                // announce it; otherwise an accept button bound to it would keep a stale enabled
                // state.
                OnPropertyChanged("AllowAccept");
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                _lastName = value;
                OnPropertyChanged("LastName");
                OnPropertyChanged("AllowAccept");
            }
        }

        public string Remote
        {
            get { return _remoteNumber; }
            set
            {
                _remoteNumber = value;
                OnPropertyChanged("Remote");
                OnPropertyChanged("AllowAccept");
            }
        }

        public bool AllowAccept
        {
            get
            {
                // Without a default account nothing can be accepted, whatever the fields hold.
                if (App.DefaultAccount == null)
                    return false;
                // The joined name is blank only when both parts are null, empty or whitespace:
                // FirstName "Ann" with LastName null gives "Ann ", which passes, while two nulls
                // give " ", which fails. Remote must also contain a non-whitespace character.
                return !string.IsNullOrWhiteSpace(FirstName + " " + LastName) && !string.IsNullOrWhiteSpace(Remote);
            }
        }

        public bool IsDefaultAvatar
        {
            get { return _isDefaultAvatar; }
            set
            {
                _isDefaultAvatar = value;
                OnPropertyChanged("IsDefaultAvatar");
            }
        }

        /// <summary>
        /// The bitmap image source of the avatar
        /// </summary>
        public ImageSource Avatar
        {
            get { return _avatar; }
            set
            {
                _avatar = value;
                OnPropertyChanged("Avatar");
            }
        }
        /// <summary>
        /// The file path to the avatar, Full path
        /// </summary>
        public string AvatarPath
        {
            get { return _avatarPath; }
            set
            {
                _avatarPath = value;
                OnPropertyChanged("AvatarPath");
            }
        }

        /// <summary>
        /// The file path to a new avatar.
        /// </summary>
        public string NewAvatarPath { get; set; }

        /// <summary>
        /// A unique ID for each contact edit mode requested.
        /// </summary>
        public int ViewModelID { get; set; }

        /// <summary>
        /// Whether we need to update the Local avatar file.
        /// </summary>
        public bool AvatarChanged { get; set; }
        #endregion
        #region Command

        public ActionCommand ResetDefaultImageCommand
        {
            get
            {
                // A new command is built on every get, and its CanExecute always returns true.
                return new ActionCommand(new Action<object>(ResetDefaultImageAction), (o) => true);
            }
        }

        private void ResetDefaultImageAction(object arg)
        {
            // Only flags change here: IsDefaultAvatar becomes true, NewAvatarPath is cleared and
            // AvatarChanged is marked, while the Avatar image itself is left as it is.
            this.IsDefaultAvatar = true;
            this.NewAvatarPath = string.Empty;
            this.AvatarChanged = true;
        }

        public ActionCommand SelectImageCommand
        {
            get
            {
                return new ActionCommand(new Action<object>(SelectImageAction), CanSelectImage);
            }
        }

        private bool CanSelectImage(object arg)
        {
            return true;
        }
        #endregion
        #region Helper Methods
        public void SelectImageAction(object args)
        {
            var openFile = new OpenFileDialog()
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = "Image Files (*.jpg, *.png, *.bmp)| *.jpg;*.png;*.bmp",
                FilterIndex = 0,
                ShowReadOnly = false,
            };
            // ShowDialog blocks until the dialog closes, so attaching the handler before it and
            // detaching it after keeps OnFileSelected from being attached more than once across
            // repeated calls. FileOk is raised only when the user confirms a file.
            openFile.FileOk += OnFileSelected;
            openFile.ShowDialog();
            openFile.FileOk -= OnFileSelected;
        }

        private void OnFileSelected(object sender, CancelEventArgs e)
        {
            // Skips loading if an earlier FileOk handler has already cancelled the selection.
            if (e.Cancel)
              return;

            // If the sender is not an OpenFileDialog, the path becomes null.
            NewAvatarPath = (sender as OpenFileDialog)?.FileName;
            bool isDefault;
            // LoadContactAvatar returns the image, and its out flag is copied into IsDefaultAvatar
            // so that the view can show whether a default picture is in use.
            Avatar = ImageHelper.LoadContactAvatar(NewAvatarPath, out isDefault);
            IsDefaultAvatar = isDefault;
        }
        #endregion
    }
}

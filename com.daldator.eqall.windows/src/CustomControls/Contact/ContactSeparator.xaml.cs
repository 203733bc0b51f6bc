/*
 * A contact-list header entry whose label shows a group name, reports itself as a separator and
 * keeps member strings for filtering. Members must be added through AddToMembersList before
 * HasGroupMember or ShowInList can match them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MessageBox = System.Windows.Forms.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    /// <summary>
    ///     Interaction logic for ContactSeparator.xaml
    /// </summary>
    public partial class ContactSeparator : BaseContactItem
    {
        /// <summary>
        /// Starts empty and only grows, and duplicates are kept.
        /// </summary>
        private List<string> groupMemberList = new List<string>();

        public ContactSeparator()
        {
            InitializeComponent();
        }

        public ContactSeparator(string name) : this()
        {
            DisplayText = name;
        }

        public override bool IsSeparator
        {
            get { return true; }
        }

        public override string DisplayText
        {
            // Null while the label has no content, and ShowInList then always shows the separator.
            get { return lblDN.Content?.ToString(); }
            set { lblDN.Content = value; }
        }

        #region memberHandling

        /// <summary>
        ///     Check if any group member matches a criteria
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public bool HasGroupMember(string criteria)
        {
            // A case-insensitive substring test, so "ann" matches the member "Joanna".
            return groupMemberList.Any(member => member.IndexOf(criteria, System.StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        public void AddToMembersList(string newMember)
        {
            groupMemberList.Add(newMember);
        }

        #endregion
        
        internal bool ShowInList(string filter)
        {
            // An unnamed separator stays visible whatever the filter is.
            if (string.IsNullOrEmpty(this.DisplayText)) { return true; }
            // A blank or whitespace-only filter shows every separator.
            if (string.IsNullOrEmpty(filter.Trim()))
            {
                return true;
            }

            // The filter is matched untrimmed, so " ann" would not match "Ann".
            return groupMemberList.Any(member => member.IndexOf(filter, System.StringComparison.InvariantCultureIgnoreCase) != -1);
        }
    }
}
